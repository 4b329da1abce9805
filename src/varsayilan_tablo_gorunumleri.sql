-- Varsayılan tablo görünümleri (CALDEVAN_varsayilantablo).
-- EnsureDefaultTableViewsExistAsync bu dosyadaki INSERT satırlarının (id, 'prefix', 'veri')
-- üçlülerinden veritabanında olmayan id'leri ekler; var olan satırlara dokunmaz.
-- Görünümlerin kendisi buluttan "default_views" ile gelir; bu sürüm yerel varsayılan satır taşımaz.
-- Satır biçimi: INSERT INTO CALDEVAN_varsayilantablo (id, prefix, veri) VALUES (<id>, '<prefix>', '<veri json>');

IF OBJECT_ID('CALDEVAN_varsayilantablo','U') IS NULL
CREATE TABLE CALDEVAN_varsayilantablo (
    id INT PRIMARY KEY,
    prefix NVARCHAR(500),
    veri NVARCHAR(MAX)
);
