-- The tables of Class_UserInfo.cs and Class_MsgLog.cs (SQL Server). Status and Received hold 1 or 0.
CREATE TABLE UserInfo (
    Id int IDENTITY(1,1) PRIMARY KEY,
    uid nvarchar(50),
    uname nvarchar(50),
    Status int
);

CREATE TABLE MsgLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    content nvarchar(4000),
    posterId nvarchar(50),
    receiveId nvarchar(50),
    mtype nvarchar(50),
    Received int,
    CreateTime datetime,
    CreateIPaddress nvarchar(50)
);
