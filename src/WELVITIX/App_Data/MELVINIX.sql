-- The MELVINIX database: the file log, the error log and the procedures that the service calls.
CREATE TABLE MELVINIXFileLog
(
    Id INT IDENTITY PRIMARY KEY,
    FilePath NVARCHAR(4000),
    FileName NVARCHAR(4000),
    LoggedAt DATETIME NOT NULL DEFAULT GETDATE()
);
GO
CREATE TABLE ErrorLog
(
    Id INT IDENTITY PRIMARY KEY,
    ErrorMessage NVARCHAR(MAX),
    ErrorStackTrace NVARCHAR(MAX),
    Remarks NVARCHAR(MAX),
    LoggedAt DATETIME NOT NULL DEFAULT GETDATE()
);
GO
CREATE PROCEDURE usp_MELVINIXFileLog
    @Results NVARCHAR(50),
    @FilePath NVARCHAR(4000),
    @FileName NVARCHAR(4000)
AS
BEGIN
    IF @Results = 'InsertMELVINIXFileLog'
        INSERT INTO MELVINIXFileLog (FilePath, FileName) VALUES (@FilePath, @FileName);
END
GO
CREATE PROCEDURE sp_ErrorLog
    @RESULT NVARCHAR(50),
    @ErrorMessage NVARCHAR(MAX),
    @ErrorStackTrace NVARCHAR(MAX),
    @Remarks NVARCHAR(MAX)
AS
BEGIN
    IF @RESULT = 'InsertIntoErrorLog'
        INSERT INTO ErrorLog (ErrorMessage, ErrorStackTrace, Remarks) VALUES (@ErrorMessage, @ErrorStackTrace, @Remarks);
END
GO
