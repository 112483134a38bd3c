-- Remote-control tasks that AutoMonitorControl sends to stations (RmtCtrlCmdTskListAdapter).
-- TaskStatus: NULL or 0 pending, 4 sent, 1 answered or timed out. task_rtn holds the reply texts.
-- task_rtn is NOT NULL: the adapter writes back the value it read, and SqlClient refuses a NULL parameter value.
CREATE SCHEMA [manage]
GO
CREATE TABLE [manage].[cmd_task] (
    [id] varchar(50) NOT NULL PRIMARY KEY,
    [mn] varchar(50) NULL,
    [cmd_number] int NULL,
    [cmd_text] varchar(1000) NULL,
    [TaskStatus] int NULL,
    [task_rtn] varchar(500) NOT NULL DEFAULT '',
    [ip] varchar(50) NULL,
    [port] int NULL,
    [updated_time] datetime NULL
)
GO
