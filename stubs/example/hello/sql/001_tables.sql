CREATE TABLE dbo.Greetings (id int IDENTITY PRIMARY KEY, text nvarchar(200))
GO
CREATE PROCEDURE dbo.Greetings_Add @text nvarchar(200)
AS
BEGIN
    INSERT INTO dbo.Greetings (text) VALUES (@text)
    SELECT SCOPE_IDENTITY() AS id, @text AS text
END
GO
