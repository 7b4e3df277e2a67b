-- The blob store table that DownloadTaskUtil reads and writes: one row per binary of a record's column.
-- state is one of BinaryConstants' blob states; localPath is where the download is written.
CREATE TABLE IF NOT EXISTS konysyncBLOBSTOREMANAGER (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tableName TEXT,
    columnName TEXT,
    state INTEGER,
    size INTEGER,
    localPath TEXT
);
