-- The triggers record each change by table, not column by column, so no free-field column needs adding.
SET NOCOUNT ON;
