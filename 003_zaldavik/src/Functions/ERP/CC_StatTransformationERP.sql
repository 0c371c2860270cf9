CREATE OR ALTER FUNCTION [dbo].[CC_StatTransformationERP] (@DATE_FROM datetime, @DATE_TO datetime)
RETURNS int
AS
BEGIN
    -- How many changes the triggers recorded in the period, both bounds included.
    RETURN (SELECT COUNT(*) FROM [dbo].[CC_EVENTHIST] WHERE [EVENT_DATE] >= @DATE_FROM AND [EVENT_DATE] <= @DATE_TO);
END
