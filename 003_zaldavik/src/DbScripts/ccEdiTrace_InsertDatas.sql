-- The core database needs no seed rows for Editrace: H_JOURNAL and H_ARCHIVE fill up as the module runs.
SET NOCOUNT ON;
