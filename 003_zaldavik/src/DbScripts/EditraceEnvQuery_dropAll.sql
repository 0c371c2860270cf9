-- Drops the Editrace tables of the core database with their data.
DROP TABLE IF EXISTS [dbo].[H_JOURNAL];
DROP TABLE IF EXISTS [dbo].[H_ARCHIVE];
