IF OBJECT_ID(N'[dbo].[CC_Track_cbUserSession]', N'TR') IS NOT NULL ALTER TABLE [dbo].[cbUserSession] DISABLE TRIGGER [CC_Track_cbUserSession];
