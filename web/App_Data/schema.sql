-- The tables the service reads and never creates; the yearly and other tables are created by the
-- service itself. start.sh makes GlobalService.db from this file when it is missing.
CREATE TABLE [MEDIC_BASE] ([UMID] [varchar] (50) NOT NULL, [USERNAME] [varchar] (50) NOT NULL, [PASSWORD] [varchar] (100) NULL, [MEDIC_NAME] [varchar] (50) NULL, [MEDIC_DUTY] [varchar] (50) NULL, [MEDIC_DIVISION] [varchar] (100) NULL, [MEDIC_DEGREE] [varchar] (50) NULL, [MEDIC_DEPARTMENT] [varchar] (100) NULL, [MEDIC_GROUP] [varchar] (100) NULL, [MEDIC_SETTINGS] [ntext] NULL, [MEDIC_TOOLS] [ntext] NULL, [MEDIC_CURES] [ntext] NULL, [MEDIC_ASSISTANT] [ntext] NULL);

CREATE TABLE [PRINT_FORMAT] ([NAME] [varchar] (50) NOT NULL, [FORMAT] [ntext] NULL);
INSERT INTO [PRINT_FORMAT] ([NAME], [FORMAT]) VALUES ('全局', '');

CREATE TABLE [PATIENT_BASE] ([HOSP_ID] [varchar] (50) NULL, [UHID] [varchar] (50) NOT NULL, [PNAME] [varchar] (50) NULL, [SEX] [varchar] (10) NULL, [BIRTHDAY] [varchar] (50) NULL, [CERTIFICATE_NO] [varchar] (50) NULL, [MARRIAGE] [varchar] (20) NULL, [NATION] [varchar] (20) NULL, [RACE] [varchar] (20) NULL, [COMPANY] [varchar] (100) NULL, [COMPANY_PHONE] [varchar] (50) NULL, [REG_ADDRESS] [varchar] (200) NULL, [REG_MAIL] [varchar] (20) NULL, [IN_DATE] [varchar] (50) NULL, [OUT_DATE] [varchar] (50) NULL, [OUT_DIAGNOSIS] [varchar] (200) NULL, [INHOS_DAYS] [int] NULL, [NATIVE] [varchar] (50) NULL);
