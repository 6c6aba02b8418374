-- Run once in the SQL Server database to generate from: the views and procedures that DBHelper
-- reads, and the friendly-name function they use.
CREATE FUNCTION dbo.fnFriendlyName(@name nvarchar(128)) RETURNS nvarchar(128) AS
-- DBHelper.CreateFriendlyName's rule: leading digits become 'x'; ASCII letters and digits are
-- kept; every other character is dropped and makes the next kept character upper case.
BEGIN
	DECLARE @i int, @c int, @leading_digit bit, @next_upper bit, @r nvarchar(128)
	SELECT @i=1, @leading_digit=1, @next_upper=0, @r=''
	WHILE @i<=DATALENGTH(@name)/2
	BEGIN
		SET @c=UNICODE(SUBSTRING(@name,@i,1))
		IF @leading_digit=1 AND @c BETWEEN 48 AND 57
			SET @r=@r+'x'
		ELSE IF @c BETWEEN 48 AND 57 OR @c BETWEEN 65 AND 90 OR @c BETWEEN 97 AND 122
			SELECT @r=@r+CASE WHEN @next_upper=1 THEN UPPER(NCHAR(@c)) ELSE NCHAR(@c) END, @next_upper=0, @leading_digit=0
		ELSE
			SELECT @next_upper=1, @leading_digit=0
		SET @i=@i+1
	END
	RETURN @r
END
GO

CREATE VIEW vwGetTables AS SELECT TABLE_NAME AS name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'
GO
CREATE VIEW vwGetViews AS SELECT TABLE_NAME AS name FROM INFORMATION_SCHEMA.TABLES
	WHERE TABLE_TYPE='VIEW' AND TABLE_NAME NOT IN ('vwGetTables','vwGetViews','vwGetProcedures','vwGetFunctions')
GO
CREATE VIEW vwGetProcedures AS SELECT ROUTINE_NAME AS name FROM INFORMATION_SCHEMA.ROUTINES
	WHERE ROUTINE_TYPE='PROCEDURE' AND ROUTINE_NAME NOT IN ('GetTableColumnsXML','GetRoutineParametersXML','GetFunctionColumnsXML')
GO
-- data_type is TABLE for a table-valued function.
CREATE VIEW vwGetFunctions AS SELECT ROUTINE_NAME AS name, DATA_TYPE AS data_type FROM INFORMATION_SCHEMA.ROUTINES
	WHERE ROUTINE_TYPE='FUNCTION' AND ROUTINE_NAME<>'fnFriendlyName'
GO

-- The columns of a table, a view or a table-valued function.
CREATE PROCEDURE GetTableColumnsXML @name nvarchar(128) AS
SELECT @name AS [@name], dbo.fnFriendlyName(@name) AS [@friendly_name],
	(SELECT c.COLUMN_NAME AS column_name, dbo.fnFriendlyName(c.COLUMN_NAME) AS column_friendly_name,
		c.ORDINAL_POSITION AS ordinal_position, c.DATA_TYPE AS data_type, c.IS_NULLABLE AS is_nullable,
		c.CHARACTER_MAXIMUM_LENGTH AS character_maximum_length, c.CHARACTER_OCTET_LENGTH AS character_octet_length,
		c.NUMERIC_PRECISION AS numeric_precision, c.NUMERIC_PRECISION_RADIX AS numeric_precision_radix,
		c.NUMERIC_SCALE AS numeric_scale, c.DATETIME_PRECISION AS datetime_precision,
		COLUMNPROPERTY(OBJECT_ID(c.TABLE_SCHEMA+'.'+c.TABLE_NAME),c.COLUMN_NAME,'IsIdentity') AS [identity],
		(SELECT TOP 1 t.CONSTRAINT_TYPE FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
			JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS t ON t.CONSTRAINT_NAME=k.CONSTRAINT_NAME
			WHERE k.TABLE_NAME=c.TABLE_NAME AND k.COLUMN_NAME=c.COLUMN_NAME AND t.CONSTRAINT_TYPE IN ('PRIMARY KEY','FOREIGN KEY')
			ORDER BY t.CONSTRAINT_TYPE DESC) AS constraint_type,
		(SELECT TOP 1 u.TABLE_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
			JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS r ON r.CONSTRAINT_NAME=k.CONSTRAINT_NAME
			JOIN INFORMATION_SCHEMA.CONSTRAINT_TABLE_USAGE u ON u.CONSTRAINT_NAME=r.UNIQUE_CONSTRAINT_NAME
			WHERE k.TABLE_NAME=c.TABLE_NAME AND k.COLUMN_NAME=c.COLUMN_NAME) AS referenced_table,
		CAST((SELECT value FROM fn_listextendedproperty('MS_Description','SCHEMA',c.TABLE_SCHEMA,'TABLE',c.TABLE_NAME,'COLUMN',c.COLUMN_NAME)) AS nvarchar(4000)) AS column_description
	FROM (SELECT * FROM INFORMATION_SCHEMA.COLUMNS UNION ALL SELECT * FROM INFORMATION_SCHEMA.ROUTINE_COLUMNS) c
	WHERE c.TABLE_NAME=@name ORDER BY c.ORDINAL_POSITION
	FOR XML RAW('column'), TYPE)
FOR XML PATH('table')
GO

CREATE PROCEDURE GetRoutineParametersXML @name nvarchar(128) AS
SELECT @name AS [@name], dbo.fnFriendlyName(@name) AS [@friendly_name],
	(SELECT PARAMETER_NAME AS parameter_name, dbo.fnFriendlyName(PARAMETER_NAME) AS parameter_friendly_name,
		ORDINAL_POSITION AS ordinal_position, PARAMETER_MODE AS parameter_mode, DATA_TYPE AS data_type,
		CHARACTER_MAXIMUM_LENGTH AS character_maximum_length, NUMERIC_PRECISION AS numeric_precision, NUMERIC_SCALE AS numeric_scale
	FROM INFORMATION_SCHEMA.PARAMETERS WHERE SPECIFIC_NAME=@name AND ORDINAL_POSITION>0 ORDER BY ORDINAL_POSITION
	FOR XML RAW('parameter'), TYPE)
FOR XML PATH('routine')
GO

-- GetTableColumnsXML reads ROUTINE_COLUMNS too.
CREATE PROCEDURE GetFunctionColumnsXML @name nvarchar(128) AS
EXEC GetTableColumnsXML @name
GO
