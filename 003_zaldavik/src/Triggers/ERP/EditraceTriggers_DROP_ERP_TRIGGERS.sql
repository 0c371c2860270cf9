DROP TRIGGER IF EXISTS [dbo].[CC_Track_cbUserSession];
