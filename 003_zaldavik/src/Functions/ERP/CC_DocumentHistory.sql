CREATE OR ALTER FUNCTION [dbo].[CC_DocumentHistory] (@TABLE_NAME nvarchar(128))
RETURNS int
AS
BEGIN
    -- How many changes the triggers recorded on the table.
    RETURN (SELECT COUNT(*) FROM [dbo].[CC_EVENTHIST] WHERE [TABLE_NAME] = @TABLE_NAME);
END
