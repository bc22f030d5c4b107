-- Schema of the stock count page: the tables it and its libraries read and write, with their reference rows.

create table if not exists languages (
  LangID int not null primary key,
  LangName varchar(50) not null,
  CultureString varchar(20) not null,
  MaterialQtyFormat varchar(20) not null
) default charset=utf8mb4;

insert ignore into languages values
  (1, 'ไทย', 'th-TH', '#,##0.00'),
  (2, 'English', 'en-US', '#,##0.00');

create table if not exists products (
  ProductID int not null primary key,
  ProductBarCode varchar(50) not null,
  ProductName varchar(255) not null,
  key (ProductBarCode)
) default charset=utf8mb4;

create table if not exists barcodedetail (
  ProductID int not null,
  MaterialID int not null,
  primary key (ProductID, MaterialID)
);

-- Materials; their amounts in stock are kept in the small unit.
create table if not exists materials (
  MaterialID int not null primary key,
  MaterialCode varchar(50) not null,
  MaterialName varchar(255) not null,
  UnitSmallID int not null default 0
) default charset=utf8mb4;

-- A larger unit of a material: UnitLargeRatio of it are UnitSmallRatio of the small unit.
create table if not exists unitlarge (
  UnitLargeID int not null primary key,
  MaterialID int not null,
  UnitLargeName varchar(50) not null,
  UnitLargeRatio decimal(18,4) not null default 1,
  UnitSmallRatio decimal(18,4) not null default 1
) default charset=utf8mb4;

-- Which materials a shop counts daily (1), weekly (2) or monthly (3), and in which unit.
create table if not exists stockcountsetting (
  ShopID int not null,
  MaterialID int not null,
  StockType tinyint not null,
  UnitLargeID int not null,
  primary key (ShopID, MaterialID, StockType)
);

-- MovementInStock: 1 adds to the stock, -1 takes from it, 0 moves none.
create table if not exists documenttype (
  DocumentTypeID int not null primary key,
  DocumentTypeName varchar(100) not null,
  MovementInStock tinyint not null default 0
) default charset=utf8mb4;

insert ignore into documenttype values
  (1, 'Receive', 1),
  (2, 'Sale', -1),
  (3, 'Waste', -1),
  (4, 'Carry forward', 0),
  (5, 'Daily stock count', 0),
  (6, 'Weekly stock count', 0),
  (7, 'Monthly stock count', 0);

-- DocumentStatus: 1 working, 2 approved.
create table if not exists document (
  DocumentID int not null auto_increment primary key,
  ShopID int not null,
  DocumentTypeID int not null,
  DocumentDate date not null,
  DocumentStatus tinyint not null default 1,
  StaffID int not null default 0,
  key (ShopID, DocumentTypeID, DocumentDate)
);

-- MaterialAmount: the amount moved in the small unit, or for a stock count the amount counted;
-- CurrentAmount: for a stock count, the amount in the system.
create table if not exists docdetail (
  DocDetailID int not null auto_increment primary key,
  DocumentID int not null,
  MaterialID int not null,
  MaterialAmount decimal(18,4) not null default 0,
  CurrentAmount decimal(18,4) not null default 0,
  UnitLargeID int not null default 0,
  key (DocumentID)
);

-- A shop's business days; the latest one is its operation date.
create table if not exists sessions (
  SessionID int not null auto_increment primary key,
  ShopID int not null,
  SessionDate date not null,
  key (ShopID, SessionDate)
);
