-- Metabase rows (loaded by setup.sh into `obnolia` after metabase.sql) for a data source that the service
-- reaches through the ODBC wrapper (014_ObnoLia, Providers/Provider "System.Data.Odbc" in ObnoLia.exe.config)
-- with unixODBC and Debian's MariaDB driver "MariaDB Unicode": commands *.*.sample.odbc.items.* on the
-- tables of sample.sql.

insert into objects (parent, name, note, type, ref_acl) values (1, 'Sample ODBC', 'obnolia_sample through ODBC', 2, 1);
set @datasource = last_insert_id();
insert into datasource (ref_object, provider, connection, default_login) values
	(@datasource, 'System.Data.Odbc', 'Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=obnolia_sample', 'User=obnolia;Password=obnolia');

-- Project odbc of solution sample (41), with its own reference to the ODBC data source.
insert into objects (parent, name, type, ref_acl) values (41, 'odbc', 6, 3);
set @project = last_insert_id();
insert into objects (parent, name, type, ref_acl, ref_object) values (@project, 'Sample ODBC', 4, 3, @datasource);
insert into objects (parent, name, type, ref_acl) values (@project, 'items', 7, 3);
set @entity = last_insert_id();

-- ODBC binds parameters by position (?), in the order of the parameter rows.
call mb_def_command(@entity, 'find', 'Text', 'select id, name, price, created from items where price >= ? and name like ? order by id');
call mb_def_param('min_price', 'p_min_price', 'Decimal', 'Input', null, '0');
call mb_def_param('name', 'p_name', 'String', 'Input', null, '%');
call mb_def_command(@entity, 'missing', 'Text', 'select id from missing_items');
