-- Tablas de la tienda que lee la consulta de precios (商品库, 只建程序读的列)
CREATE TABLE IF NOT EXISTS articuloclase (
  ClaseID   INT PRIMARY KEY,
  NombreES  VARCHAR(100),
  NombreCN  VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS articulo (
  ArticuloID        VARCHAR(32) PRIMARY KEY,
  CodigoBarra       VARCHAR(64),
  NombreES          VARCHAR(200),
  NombreCN          VARCHAR(200),
  Descripcion       VARCHAR(255),
  PrecioDetalle     DECIMAL(12,2) DEFAULT 0,
  PrecioMayor       DECIMAL(12,2) DEFAULT 0,
  PrecioOferta      DECIMAL(12,2) DEFAULT 0,
  Oferta            TINYINT DEFAULT 0,
  DibujoID          INT DEFAULT 0,
  ClaseID           INT,
  MultiCodigo       VARCHAR(255),
  MayoreoQty        DECIMAL(12,2) DEFAULT 0,
  CantidadPorUnidad DECIMAL(12,2) DEFAULT 0
);

CREATE TABLE IF NOT EXISTS hipospda (
  tiendaname VARCHAR(100),
  billete    VARCHAR(10),
  ventamode  VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS articulodibujo (
  ArticuloID VARCHAR(32),
  DibujoID   INT,
  OrdenNo    INT DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dibujo (
  DibujoID INT PRIMARY KEY,
  Dibujo   LONGBLOB
);
