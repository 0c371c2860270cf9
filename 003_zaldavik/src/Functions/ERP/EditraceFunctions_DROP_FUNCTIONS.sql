DROP FUNCTION IF EXISTS [dbo].[CC_DocumentHistory];
DROP FUNCTION IF EXISTS [dbo].[CC_StatTransformationERP];
