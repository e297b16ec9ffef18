-- Stand-in for a customer's target database (SQL Server / Oracle in production): the table and procedures
-- behind the sample named commands *.*.sample.demo.items.* of metabase.sql. Loaded by setup.sh into the
-- database `obnolia_sample`.

create table items (
	id int not null auto_increment primary key,
	name varchar(100) not null,
	price decimal(10, 2) not null,
	created datetime not null
);

DELIMITER //

create procedure items_list()
begin
	select id, name, price, created from items order by id;
end //

create procedure items_count(p_min_price decimal(10, 2), out p_count int)
begin
	select count(*) into p_count from items where price >= coalesce(p_min_price, 0);
end //

create procedure items_add(p_name varchar(100), p_price decimal(10, 2), out p_id int)
begin
	insert into items (name, price, created) values (p_name, coalesce(p_price, 0), now());
	set p_id = last_insert_id();
end //

create procedure items_top(p_count int)
begin
	select id, name, price from items order by price desc, id limit p_count;
end //

-- 1200 rows: more than the service's MaxRecordsPerCall (500).
create procedure items_fill(p_count int)
begin
	declare v_index int default 1;
	while v_index <= p_count do
		insert into items (name, price, created) values (concat('Item ', v_index), (v_index % 100) + 0.5, '2020-01-01');
		set v_index = v_index + 1;
	end while;
end //

DELIMITER ;

call items_fill(1200);
