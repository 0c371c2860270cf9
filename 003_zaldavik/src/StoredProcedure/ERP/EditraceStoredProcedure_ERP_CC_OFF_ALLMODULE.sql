CREATE OR ALTER PROCEDURE [dbo].[CC_OFF_ALLMODULE]
AS
BEGIN
    -- Disables every Editrace tracking trigger of the database.
    SET NOCOUNT ON;
    DECLARE @SQL nvarchar(MAX) = '';
    SELECT @SQL = @SQL + 'ALTER TABLE [' + OBJECT_NAME(parent_id) + '] DISABLE TRIGGER [' + name + '];'
    FROM sys.triggers
    WHERE name LIKE 'CC_Track%';
    EXEC sp_executesql @SQL;
END
