-- Metabase rows (loaded by setup.sh into `obnolia` after metabase.sql) for data sources that run .NET code
-- instead of SQL: the assembly provider (001_ObnoLia, Providers/Provider "ObnoLia.Assembly" in ObnoLia.exe.config)
-- calls methods of mscorlib or compiles inline C#, commands *.*.sample.assembly.methods.*; the script provider
-- (015_ObnoLia, "ObnoLia.Script") runs the C# script file /tmp/obnolia-sample-script.cs (the tests write it),
-- command *.*.sample.script.files.run.

insert into objects (parent, name, note, type, ref_acl) values (1, 'Sample Assembly', 'Methods of mscorlib', 2, 1);
set @assembly = last_insert_id();
insert into datasource (ref_object, provider, connection) values (@assembly, 'ObnoLia.Assembly', 'Assembly=mscorlib');
insert into objects (parent, name, note, type, ref_acl) values (1, 'Sample Script', 'C# script files', 2, 1);
set @script = last_insert_id();
insert into datasource (ref_object, provider, connection) values (@script, 'ObnoLia.Script', 'Language=CS');

-- Project assembly of solution sample (41). Parameters pass by position; a ReturnValue row takes no argument.
insert into objects (parent, name, type, ref_acl) values (41, 'assembly', 6, 3);
set @project = last_insert_id();
insert into objects (parent, name, type, ref_acl, ref_object) values (@project, 'Sample Assembly', 4, 3, @assembly);
insert into objects (parent, name, type, ref_acl) values (@project, 'methods', 7, 3);
set @entity = last_insert_id();
call mb_def_command(@entity, 'parse', 'StoredProcedure', 'System.Int32.TryParse');
call mb_def_param('parsed', 'parsed', 'Boolean', 'ReturnValue', null, null);
call mb_def_param('text', 's', 'String', 'Input', null, null);
call mb_def_param('value', 'result', 'Int32', 'Output', null, null);
-- Inline C#: the text is the body of ObnoLia.Script.Run(obnolia, value), the parameters' s_name its arguments.
call mb_def_command(@entity, 'twice', 'Text', 'return value * 2;');
call mb_def_param('result', 'result', 'Int32', 'ReturnValue', null, null);
call mb_def_param('value', 'value', 'Int32', 'Input', null, null);

-- Project script of solution sample (41): the file is compiled again after it changes.
insert into objects (parent, name, type, ref_acl) values (41, 'script', 6, 3);
set @project = last_insert_id();
insert into objects (parent, name, type, ref_acl, ref_object) values (@project, 'Sample Script', 4, 3, @script);
insert into objects (parent, name, type, ref_acl) values (@project, 'files', 7, 3);
set @entity = last_insert_id();
call mb_def_command(@entity, 'run', 'StoredProcedure', '/tmp/obnolia-sample-script.cs');
call mb_def_param('result', 'result', 'String', 'ReturnValue', null, null);
call mb_def_param('value', 'value', 'Int32', 'Input', null, null);
