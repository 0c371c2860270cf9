CREATE OR ALTER PROCEDURE [dbo].[CC_ON_ALLMODULE]
AS
BEGIN
    -- Enables every Editrace tracking trigger of the database.
    SET NOCOUNT ON;
    DECLARE @SQL nvarchar(MAX) = '';
    SELECT @SQL = @SQL + 'ALTER TABLE [' + OBJECT_NAME(parent_id) + '] ENABLE TRIGGER [' + name + '];'
    FROM sys.triggers
    WHERE name LIKE 'CC_Track%';
    EXEC sp_executesql @SQL;
END
