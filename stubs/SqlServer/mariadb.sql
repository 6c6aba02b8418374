-- The MariaDB edition of src/DLinqEntityGenerator.sql: the same views, procedures and
-- friendly-name rule, built from MariaDB's information_schema, for the SQL Server stand-in.
DELIMITER //

-- DBHelper.CreateFriendlyName's rule: leading digits become 'x'; ASCII letters and digits are
-- kept; every other character is dropped and makes the next kept character upper case.
CREATE FUNCTION fnFriendlyName(n VARCHAR(128)) RETURNS VARCHAR(128) DETERMINISTIC
BEGIN
	DECLARE i INT DEFAULT 1;
	DECLARE c INT;
	DECLARE leading_digit INT DEFAULT 1;
	DECLARE next_upper INT DEFAULT 0;
	DECLARE r VARCHAR(128) DEFAULT '';
	WHILE i<=CHAR_LENGTH(n) DO
		SET c=ASCII(SUBSTRING(n,i,1));
		IF leading_digit AND c BETWEEN 48 AND 57 THEN
			SET r=CONCAT(r,'x');
		ELSEIF c BETWEEN 48 AND 57 OR c BETWEEN 65 AND 90 OR c BETWEEN 97 AND 122 THEN
			SET r=CONCAT(r,IF(next_upper,UPPER(SUBSTRING(n,i,1)),SUBSTRING(n,i,1))), next_upper=0, leading_digit=0;
		ELSE
			SET next_upper=1, leading_digit=0;
		END IF;
		SET i=i+1;
	END WHILE;
	RETURN r;
END//

-- An XML attribute, left out when the value is NULL (as FOR XML RAW does on SQL Server).
CREATE FUNCTION XmlAttribute(n VARCHAR(64), v TEXT) RETURNS TEXT DETERMINISTIC
RETURN IF(v IS NULL,'',CONCAT(' ',n,'="',REPLACE(REPLACE(REPLACE(v,'&','&amp;'),'<','&lt;'),'"','&quot;'),'"'))//

CREATE PROCEDURE GetTableColumnsXML(n VARCHAR(128))
SELECT CONCAT('<table',XmlAttribute('name',n),XmlAttribute('friendly_name',fnFriendlyName(n)),'>',IFNULL(GROUP_CONCAT(CONCAT('<column',
	XmlAttribute('column_name',c.COLUMN_NAME),
	XmlAttribute('column_friendly_name',fnFriendlyName(c.COLUMN_NAME)),
	XmlAttribute('ordinal_position',c.ORDINAL_POSITION),
	XmlAttribute('data_type',c.DATA_TYPE),
	XmlAttribute('is_nullable',c.IS_NULLABLE),
	XmlAttribute('character_maximum_length',c.CHARACTER_MAXIMUM_LENGTH),
	XmlAttribute('character_octet_length',c.CHARACTER_OCTET_LENGTH),
	XmlAttribute('numeric_precision',c.NUMERIC_PRECISION),
	XmlAttribute('numeric_scale',c.NUMERIC_SCALE),
	XmlAttribute('datetime_precision',c.DATETIME_PRECISION),
	XmlAttribute('identity',c.EXTRA LIKE '%auto_increment%'),
	XmlAttribute('constraint_type',IF(c.COLUMN_KEY='PRI','PRIMARY KEY',IF(k.REFERENCED_TABLE_NAME IS NULL,NULL,'FOREIGN KEY'))),
	XmlAttribute('referenced_table',k.REFERENCED_TABLE_NAME),
	XmlAttribute('column_description',NULLIF(c.COLUMN_COMMENT,'')),'/>') ORDER BY c.ORDINAL_POSITION SEPARATOR ''),''),'</table>') AS xml
FROM information_schema.COLUMNS c LEFT JOIN information_schema.KEY_COLUMN_USAGE k
	ON k.TABLE_SCHEMA=c.TABLE_SCHEMA AND k.TABLE_NAME=c.TABLE_NAME AND k.COLUMN_NAME=c.COLUMN_NAME AND k.REFERENCED_TABLE_NAME IS NOT NULL
WHERE c.TABLE_SCHEMA=DATABASE() AND c.TABLE_NAME=n//

CREATE PROCEDURE GetRoutineParametersXML(n VARCHAR(128))
SELECT CONCAT('<routine',XmlAttribute('name',n),XmlAttribute('friendly_name',fnFriendlyName(n)),'>',IFNULL(GROUP_CONCAT(CONCAT('<parameter',
	XmlAttribute('parameter_name',PARAMETER_NAME),
	XmlAttribute('parameter_friendly_name',fnFriendlyName(PARAMETER_NAME)),
	XmlAttribute('ordinal_position',ORDINAL_POSITION),
	XmlAttribute('parameter_mode',PARAMETER_MODE),
	XmlAttribute('data_type',DATA_TYPE),
	XmlAttribute('character_maximum_length',CHARACTER_MAXIMUM_LENGTH),
	XmlAttribute('numeric_precision',NUMERIC_PRECISION),
	XmlAttribute('numeric_scale',NUMERIC_SCALE),'/>') ORDER BY ORDINAL_POSITION SEPARATOR ''),''),'</routine>') AS xml
FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA=DATABASE() AND SPECIFIC_NAME=n AND ORDINAL_POSITION>0//

-- MariaDB has no table-valued functions.
CREATE PROCEDURE GetFunctionColumnsXML(n VARCHAR(128)) CALL GetTableColumnsXML(n)//

DELIMITER ;

CREATE VIEW vwGetTables AS SELECT TABLE_NAME AS name FROM information_schema.TABLES
	WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='BASE TABLE';
CREATE VIEW vwGetViews AS SELECT TABLE_NAME AS name FROM information_schema.TABLES
	WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='VIEW' AND TABLE_NAME NOT IN ('vwGetTables','vwGetViews','vwGetProcedures','vwGetFunctions');
CREATE VIEW vwGetProcedures AS SELECT ROUTINE_NAME AS name FROM information_schema.ROUTINES
	WHERE ROUTINE_SCHEMA=DATABASE() AND ROUTINE_TYPE='PROCEDURE' AND ROUTINE_NAME NOT IN ('GetTableColumnsXML','GetRoutineParametersXML','GetFunctionColumnsXML');
CREATE VIEW vwGetFunctions AS SELECT ROUTINE_NAME AS name, DATA_TYPE AS data_type FROM information_schema.ROUTINES
	WHERE ROUTINE_SCHEMA=DATABASE() AND ROUTINE_TYPE='FUNCTION' AND ROUTINE_NAME NOT IN ('fnFriendlyName','XmlAttribute');
