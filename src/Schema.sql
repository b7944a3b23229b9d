-- The PDWS catalog: pending packages, received packages, the partners whose names the lists
-- show, and the call log. The log catalog may be the same one.
CREATE TABLE [PackageList] (
    [Id] int IDENTITY(1,1) PRIMARY KEY,
    [UploadDate] datetime NOT NULL,
    [RecipientId] nvarchar(50) NOT NULL,
    [SenderId] nvarchar(50) NOT NULL,
    [PackageId] nvarchar(100) NOT NULL,
    [PackageType] int NOT NULL,
    [PackageVersion] int NOT NULL,
    [Description] nvarchar(max) NULL,
    [Base64Package] nvarchar(max) NULL,
    [Base64PdfImage] nvarchar(max) NULL,
    [TransactionId] nvarchar(100) NULL
);

CREATE TABLE [PackageListArchive] (
    [Id] int IDENTITY(1,1) PRIMARY KEY,
    [UploadDate] datetime NOT NULL,
    [RecipientId] nvarchar(50) NOT NULL,
    [SenderId] nvarchar(50) NOT NULL,
    [PackageId] nvarchar(100) NOT NULL,
    [PackageType] int NOT NULL,
    [PackageVersion] int NOT NULL,
    [Description] nvarchar(max) NULL,
    [Base64Package] nvarchar(max) NULL,
    [Base64PdfImage] nvarchar(max) NULL,
    [ReceiveDate] datetime NOT NULL,
    [TransactionId] nvarchar(100) NULL
);

CREATE TABLE [Partner] (
    [Id] nvarchar(50) NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NOT NULL
);

CREATE TABLE [InterfaceLog] (
    [Id] int IDENTITY(1,1) PRIMARY KEY,
    [CreateDate] datetime NOT NULL,
    [FunctionName] nvarchar(100) NULL,
    [TransactionId] nvarchar(100) NULL,
    [VoucherId] int NULL,
    [CreatedPackageId] int NULL,
    [Message] nvarchar(max) NULL,
    [Success] bit NOT NULL
);
