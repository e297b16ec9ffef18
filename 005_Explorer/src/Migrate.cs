/*
 * Exports the checked solutions, projects, entities and commands of the metabase tree to an XML
 * file, and imports such a file back into the metabase. Export walks the tree and writes one
 * element per checked node. It collects each referenced data source, role and ACL once, keyed by
 * source id, into separate top-level sections, sharing the document, queries and seen-id
 * dictionaries through ExportParameters. Import first indexes existing objects by lowercase name
 * path, then maps file ids to local ids for roles, ACLs and data sources before inserting the
 * hierarchy, so that references resolve. Both report success or failure by posting a message box
 * to the given SynchronizationContext instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Threading;
using System.Data;
using ObnoLia;
using System.Collections.ObjectModel;
using System.Text;

namespace Explorer
{
	public static class Migrate
	{
		/// <summary>
		/// Sets the attribute only when the value's string form is non-empty, so null and DBNull
		/// values (DBNull prints as an empty string) leave no attribute at all; the import side
		/// then falls back to its defaults.
		/// </summary>
		static void AddAttribute(XmlElement element, string name, Object value)
		{
			string s = value == null ? null : value.ToString();
			if (!String.IsNullOrEmpty(s))
				element.SetAttribute(name, s);
		}

		/// <summary>
		/// Writes the attributes every exported object shares, and on first sight of the object's
		/// ACL id also emits that ACL with one Grant per user and each user's Role entry. ACLs and
		/// roles are deduplicated across the whole export through the dictionaries in
		/// exportParameters.
		/// </summary>
		static void FillObjectAttributes(ExportParameters exportParameters, XmlElement element, DataRow row)
		{
			AddAttribute(element, "Name", row["name"]);
			AddAttribute(element, "Note", row["note"]);
			AddAttribute(element, "Url", row["url"]);
			AddAttribute(element, "Audit", row["is_audit"]);
			AddAttribute(element, "Statistics", row["is_stat"]);
			AddAttribute(element, "ACL", row["ref_acl"]);

			// The ACL attribute itself is written above even when the rest is skipped, so the file
			// keeps the reference and import can resolve it against the ACLs section.
			if (Convert.IsDBNull(row["ref_acl"]))
				return;

			Int64 acl = Convert.ToInt64(row["ref_acl"]);
			if (exportParameters.ACLs.ContainsKey(acl))
				return;

			// The id is marked as seen before the privilege query runs, so any later object with
			// the same ACL returns at the check above, whatever this query yields.
			exportParameters.ACLs[acl] = true;

			// The privileges are read for this row's object, not for the ACL id; the resulting
			// grants are filed under the ACL id.
			exportParameters.Privs["object"] = row["id_object"];
			exportParameters.Privs.ExecuteReader();
			if (exportParameters.Privs.Table == null || exportParameters.Privs.Table.Rows.Count == 0)
				return;

			XmlElement aclElement = exportParameters.Xml.CreateElement("ACL");
			AddAttribute(aclElement, "ID", acl);
			exportParameters.ACLsElement.AppendChild(aclElement);

			// Each user id maps to one builder, so several privilege rows for a user collapse into
			// one Grant, in the order the rows came.
			Dictionary<Int64, StringBuilder> grants = new Dictionary<Int64, StringBuilder>();

			foreach (DataRow r in exportParameters.Privs.Table.Rows)
			{
				if (Convert.IsDBNull(r["priv"]) || Convert.IsDBNull(r["id_user"]))
					continue;

				Int64 userid = Convert.ToInt64(r["id_user"]);

				// Privilege names are joined with no separator: rows "R" then "W" for user 7 give
				// Privileges="RW" on one Grant with Role="7".
				StringBuilder sb;
				if (grants.TryGetValue(userid, out sb))
					sb.Append(r["priv_name"]);
				else
					grants[userid] = new StringBuilder(r["priv_name"].ToString());

				// Role details are queried at most once per user id over the whole export, even
				// though that user's grants are still collected for every ACL.
				if (exportParameters.Roles.ContainsKey(userid))
					continue;

				exportParameters.Roles[userid] = true;
				exportParameters.RoleInfo["user"] = userid;
				exportParameters.RoleInfo.ExecuteReader();
				if (exportParameters.RoleInfo.Table == null || exportParameters.RoleInfo.Table.Rows.Count == 0)
					continue;

				// Reuses the row parameter for the role record; the object's own attributes were
				// already written above, so nothing later reads the original row.
				row = exportParameters.RoleInfo.Table.Rows[0];
				XmlElement roleElement = exportParameters.Xml.CreateElement("Role");
				AddAttribute(roleElement, "ID", userid);
				AddAttribute(roleElement, "Name", row["name"]);
				AddAttribute(roleElement, "Note", row["note"]);
				AddAttribute(roleElement, "Audit", row["is_audit"]);
				AddAttribute(roleElement, "Statistics", row["is_stat"]);
				exportParameters.RolesElement.AppendChild(roleElement);
			}

			// Grants are appended only after all privilege rows are read, because a user's
			// privilege string is not complete until then.
			foreach (KeyValuePair<Int64, StringBuilder> pair in grants)
			{
				XmlElement grantElement = exportParameters.Xml.CreateElement("Grant");
				AddAttribute(grantElement, "Role", pair.Key);
				AddAttribute(grantElement, "Privileges", pair.Value.ToString());
				aclElement.AppendChild(grantElement);
			}
		}

		/// <summary>
		/// Writes command settings and leaves out numeric values equal to their defaults (0, or 1
		/// for CacheMaxResults) and CacheInMemory when it is "Y". Import supplies the same
		/// defaults, so an omitted attribute reads back as the same value.
		/// </summary>
		static void FillCommandAttributes(XmlElement element, DataRow row)
		{
			AddAttribute(element, "Type", row["type"]);
			AddAttribute(element, "Text", row["text"]);
			AddAttribute(element, "ColumnMapping", row["mapping"]);

			// DbParse.ToInt32 yields an int, and 0.Equals(i) compares it with the default; for
			// example, start_record 0 produces no StartRecord attribute, while 10 writes
			// StartRecord="10".
			int i = DbParse.ToInt32(row["start_record"]);
			if (!0.Equals(i))
				AddAttribute(element, "StartRecord", i);
			i = DbParse.ToInt32(row["max_records"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxRecords", i);
			AddAttribute(element, "Cache", row["cache"]);
			// Only a non-"Y" value is written; a DBNull here prints as empty, and AddAttribute
			// drops it anyway.
			object o = row["cache_in_memory"];
			if (o != null && o.ToString() != "Y")
				AddAttribute(element, "CacheInMemory", o);
			i = DbParse.ToInt32(row["cache_lifetime"]);
			if (!0.Equals(i))
				AddAttribute(element, "CacheLifetime", i);
			i = DbParse.ToInt32(row["cache_max_results"]);
			// The default compared here is 1, matching the fallback of 1 that Import gives
			// CacheMaxResults.
			if (!1.Equals(i))
				AddAttribute(element, "CacheMaxResults", i);
			i = DbParse.ToInt32(row["cache_max_rows"]);
			if (!0.Equals(i))
				AddAttribute(element, "CacheMaxRecords", i);
			AddAttribute(element, "CacheClearTriggers", row["cache_triggers"]);
		}

		/// <summary>
		/// Writes the parameter-specific fields; Size, Scale and Precision are omitted at 0, which
		/// is the fallback Import uses for each.
		/// </summary>
		static void FillParameterAttributes(XmlElement element, DataRow row)
		{
			AddAttribute(element, "ServerName", row["s_name"]);
			AddAttribute(element, "Type", row["type"]);
			AddAttribute(element, "Direction", row["direction"]);
			AddAttribute(element, "Behavior", row["sys_value"]);
			AddAttribute(element, "Value", row["default_value"]);
			int i;
			i = DbParse.ToInt32(row["p_size"]);
			if (!0.Equals(i))
				AddAttribute(element, "Size", i);
			i = DbParse.ToInt32(row["scale"]);
			if (!0.Equals(i))
				AddAttribute(element, "Scale", i);
			i = DbParse.ToInt32(row["prec"]);
			if (!0.Equals(i))
				AddAttribute(element, "Precision", i);
		}

		/// <summary>
		/// Handles a tree node that points to a data source. It adds a DataSourceRefs/DataSourceRef
		/// pair under parent, and on the first reference to that data source id it also writes the
		/// full DataSource element and this node's Connection children.
		/// </summary>
		static void FillDataSourceRefs(ExportParameters exportParameters, Node node, XmlElement parent)
		{
			// Only nodes with a ref_object are references; a node without one adds nothing to
			// parent.
			if (Convert.IsDBNull(node.Row["ref_object"]))
				return;

			// Each reference node gets its own DataSourceRefs wrapper, so one parent can hold
			// several; Import selects DataSourceRefs/DataSourceRef and so reads all of them.
			XmlElement dataSourceRefs = exportParameters.Xml.CreateElement("DataSourceRefs");
			XmlElement dataSourceRef = exportParameters.Xml.CreateElement("DataSourceRef");
			FillObjectAttributes(exportParameters, dataSourceRef, node.Row.Row);
			Int64 dataSource = Convert.ToInt64(node.Row["ref_object"]);
			AddAttribute(dataSourceRef, "DataSource", dataSource);
			dataSourceRefs.AppendChild(dataSourceRef);
			parent.AppendChild(dataSourceRefs);

			// Once a data source is recorded, later references to it return here, before the
			// Connections block, so only the first reference to a data source carries connections.
			if (exportParameters.DataSources.ContainsKey(dataSource))
				return;

			exportParameters.DataSources[dataSource] = true;
			// Items is taken before EndExecuteByOwner is called below and is enumerated only after
			// it, the same order the rest of this class follows before walking child collections.
			ObservableCollection<Node> connections = node.Items;

			exportParameters.DataSourceInfo["datasource"] = dataSource;
			exportParameters.DataSourceInfo.ExecuteReader();
			if (exportParameters.DataSourceInfo.Table == null || exportParameters.DataSourceInfo.Table.Rows.Count == 0)
				return;

			DataRow datasource = exportParameters.DataSourceInfo.Table.Rows[0];
			XmlElement element = exportParameters.Xml.CreateElement("DataSource");
			AddAttribute(element, "ID", dataSource);
			FillObjectAttributes(exportParameters, element, datasource);
			AddAttribute(element, "Provider", datasource["provider"]);
			AddAttribute(element, "Connection", datasource["connection"]);
			AddAttribute(element, "DefaultConnection", datasource["default_login"]);
			AddAttribute(element, "UserKeys", datasource["overridable_keys"]);
			AddAttribute(element, "Impersonate", datasource["impersonate"]);
			int i;

			// Minimum settings are omitted at -1 and maximums at 0, the same fallbacks Import
			// passes to ParseInt32 for each field.
			i = DbParse.ToInt32(datasource["min_timeout"]);
			if (!(-1).Equals(i))
				AddAttribute(element, "MinRequestTimeout", i);
			i = DbParse.ToInt32(datasource["max_timeout"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxRequestTimeout", i);
			i = DbParse.ToInt32(datasource["min_access_timeout"]);
			if (!(-1).Equals(i))
				AddAttribute(element, "MinAccessTimeout", i);
			i = DbParse.ToInt32(datasource["max_access_timeout"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxAccessTimeout", i);
			i = DbParse.ToInt32(datasource["min_lifetime"]);
			if (!(-1).Equals(i))
				AddAttribute(element, "MinConnectionLifetime", i);
			i = DbParse.ToInt32(datasource["max_lifetime"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxConnectionLifetime", i);
			i = DbParse.ToInt32(datasource["min_reader_timeout"]);
			if (!(-1).Equals(i))
				AddAttribute(element, "MinReaderTimeout", i);
			i = DbParse.ToInt32(datasource["max_reader_timeout"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxReaderTimeout", i);
			i = DbParse.ToInt32(datasource["min_records_per_call"]);
			if (!(-1).Equals(i))
				AddAttribute(element, "MinRecordsPerCall", i);
			i = DbParse.ToInt32(datasource["max_records_per_call"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxRecordsPerCall", i);
			i = DbParse.ToInt32(datasource["max_records"]);
			if (!0.Equals(i))
				AddAttribute(element, "MaxRecords", i);

			exportParameters.DataSourcesElement.AppendChild(element);

			MetaRequest.EndExecuteByOwner(exportParameters.Owner);

			// Connections go under this DataSourceRef, not under the shared DataSource element,
			// because they are children of the reference node in the tree.
			if (connections.Count <= 0)
				return;

			XmlElement connectionsElement = exportParameters.Xml.CreateElement("Connections");
			dataSourceRef.AppendChild(connectionsElement);

			foreach (Node c in connections)
			{
				XmlElement e = exportParameters.Xml.CreateElement("Connection");
				FillObjectAttributes(exportParameters, e, c.Row.Row);
				connectionsElement.AppendChild(e);
			}
		}

		/// <summary>
		/// Writes the checked part of the tree to fileName. The tree is ObnoLia/Metabase, holding
		/// Solutions and then the DataSources, Roles and ACLs tables. Any exception is reported
		/// through context rather than thrown, and so are completion messages, so the message box
		/// appears on the context's thread.
		/// </summary>
		public static void Export(SynchronizationContext context, MetaBaseItem root, string fileName)
		{
			try
			{
				ExportParameters exportParameters = new ExportParameters();
				XmlDocument xml = exportParameters.Xml = new XmlDocument();
				// Passing DocumentElement, still null at this point, puts the declaration first in
				// the document.
				xml.InsertBefore(xml.CreateXmlDeclaration("1.0", "utf-8", null), xml.DocumentElement);
				XmlElement obnoLia = xml.CreateElement("ObnoLia");
				XmlElement metabase = xml.CreateElement("Metabase");
				XmlElement solutions = xml.CreateElement("Solutions");
				// These three sections are created detached and attached to Metabase only at the
				// end, and only if anything was written into them.
				exportParameters.DataSourcesElement = xml.CreateElement("DataSources");
				exportParameters.RolesElement = xml.CreateElement("Roles");
				exportParameters.ACLsElement = xml.CreateElement("ACLs");
				obnoLia.AppendChild(metabase);
				metabase.AppendChild(solutions);
				xml.AppendChild(obnoLia);

				// One request object per query is reused for every node; each call sets its
				// parameter and executes again, replacing its Table.
				var parameterList = new MetaRequest(Meta.Connection, "metabase.parameter.list");
				var commandInfo = new MetaRequest(Meta.Connection, "metabase.command.info");
				exportParameters.DataSourceInfo = new MetaRequest(Meta.Connection, "metabase.datasource.info");
				exportParameters.RoleInfo = new MetaRequest(Meta.Connection, "metabase.user.info");
				exportParameters.Privs = new MetaRequest(Meta.Connection, "metabase.object.privs");

				exportParameters.Roles = new Dictionary<long, bool>();
				exportParameters.ACLs = new Dictionary<long, bool>();
				exportParameters.DataSources = new Dictionary<long, bool>();

				// Every request shares the tree's owner so that each EndExecuteByOwner(owner) call
				// covers all of them.
				var owner = exportParameters.Owner = root.Root.Owner;

				exportParameters.Privs.Owner = parameterList.Owner = commandInfo.Owner = exportParameters.DataSourceInfo.Owner = exportParameters.RoleInfo.Owner = owner;

				var rootItems = root.Items;
				MetaRequest.EndExecuteByOwner(owner);
				foreach (Node area in rootItems)
				{
					// Only the first SolutionsArea is exported; the break after its loop stops the
					// walk over the root items.
					if (DbParse.ToInt32(area.Row["type"]) != (Int32)SystemTypes.SolutionsArea)
						continue;

					var solutionCollection = area.Items;
					MetaRequest.EndExecuteByOwner(owner);
					foreach (Node solution in solutionCollection)
					{
						// Solutions must be CheckedNodes that are not explicitly false; a null
						// IsChecked, as on a partly checked node, still counts as included, and
						// the same test is used for projects, entities and commands.
						if (!(solution is CheckedNode))
							continue;
						if (((CheckedNode)solution).IsChecked == false)
							continue;

						var projectCollection = solution.Items;
						XmlElement solutionElement = xml.CreateElement("Solution");
						FillObjectAttributes(exportParameters, solutionElement, solution.Row.Row);
						solutions.AppendChild(solutionElement);
						XmlElement projectsElement = xml.CreateElement("Projects");
						solutionElement.AppendChild(projectsElement);
						MetaRequest.EndExecuteByOwner(owner);
						foreach (Node project in projectCollection)
						{
							// A child that is not included but is a DataSourceRef node is exported
							// under the enclosing element; that is the branch after this block,
							// reached because of the continue statements.
							if (project is CheckedNode && ((CheckedNode)project).IsChecked != false)
							{
								var entityCollection = project.Items;
								XmlElement projectElement = xml.CreateElement("Project");
								FillObjectAttributes(exportParameters, projectElement, project.Row.Row);
								projectsElement.AppendChild(projectElement);
								XmlElement entitiesElement = xml.CreateElement("Entities");
								projectElement.AppendChild(entitiesElement);
								MetaRequest.EndExecuteByOwner(owner);
								foreach (Node entity in entityCollection)
								{
									if (entity is CheckedNode && ((CheckedNode)entity).IsChecked != false)
									{
										var commandCollection = entity.Items;
										XmlElement entityElement = xml.CreateElement("Entity");
										FillObjectAttributes(exportParameters, entityElement, entity.Row.Row);
										entitiesElement.AppendChild(entityElement);

										XmlElement commandsElement = xml.CreateElement("Commands");
										entityElement.AppendChild(commandsElement);
										MetaRequest.EndExecuteByOwner(owner);
										foreach (Node command in commandCollection)
										{
											if (command is CheckedNode && ((CheckedNode)command).IsChecked != false)
											{
												var referenceCollection = command.Items;
												parameterList["command"] = command.Row["id_object"];
												// The parameter list is started with
												// BeginExecuteReader ahead of the synchronous
												// command-info query, and its Table is read only
												// after the EndExecuteByOwner call below.
												parameterList.BeginExecuteReader(true, false,null,null,root.Root.SynchronizationContext);
												XmlElement commandElement = xml.CreateElement("Command");
												FillObjectAttributes(exportParameters, commandElement, command.Row.Row);
												// Command settings come from the command's Id rather
												// than from its row's id_object, which is what the
												// parameter query uses.
												commandInfo["command"] = command.Id;
												commandInfo.ExecuteReader();
												if (commandInfo.Table != null && commandInfo.Table.Rows.Count > 0)
													FillCommandAttributes(commandElement, commandInfo.Table.Rows[0]);
												commandsElement.AppendChild(commandElement);
												MetaRequest.EndExecuteByOwner(owner);

												if (parameterList.Table != null && parameterList.Table.Rows.Count > 0)
												{
													XmlElement parametersElement = xml.CreateElement("Parameters");
													commandElement.AppendChild(parametersElement);
													foreach (DataRow r in parameterList.Table.Rows)
													{
														XmlElement parameterElement = xml.CreateElement("Parameter");
														FillObjectAttributes(exportParameters, parameterElement, r);
														FillParameterAttributes(parameterElement, r);
														parametersElement.AppendChild(parameterElement);
													}
												}

												// The command's children are searched only for data
												// source references, which attach to the Command
												// element.
												foreach (Node n in referenceCollection)
													if (DbParse.ToInt32(n.Row["type"]) == (Int32)SystemTypes.DataSourceRef)
														FillDataSourceRefs(exportParameters, n, commandElement);

												continue;
											}

											if (DbParse.ToInt32(command.Row["type"]) == (Int32)SystemTypes.DataSourceRef)
												FillDataSourceRefs(exportParameters, command, entityElement);
										}
										continue;
									}

									if (DbParse.ToInt32(entity.Row["type"]) == (Int32)SystemTypes.DataSourceRef)
										FillDataSourceRefs(exportParameters, entity, projectElement);
								}
								continue;
							}

							if (DbParse.ToInt32(project.Row["type"]) == (Int32)SystemTypes.DataSourceRef)
								FillDataSourceRefs(exportParameters, project, solutionElement);
						}
					}
					break;
				}
				// Sections follow Solutions in the order DataSources, Roles, ACLs; empty ones are
				// left out of the file.
				if (exportParameters.DataSourcesElement.ChildNodes.Count > 0)
					metabase.AppendChild(exportParameters.DataSourcesElement);
				if (exportParameters.RolesElement.ChildNodes.Count > 0)
					metabase.AppendChild(exportParameters.RolesElement);
				if (exportParameters.ACLsElement.ChildNodes.Count > 0)
					metabase.AppendChild(exportParameters.ACLsElement);
				xml.Save(fileName);
				context.Post(
					(arg) =>
					{
						MessageBox.Show(Application.Current.MainWindow, "Export is completed.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
					}
					, null
				);
			}
			catch (Exception x)
			{
				// Any failure, including one from Save, is shown as an error box carrying the
				// exception's message and source, posted to the caller's context.
				context.Post(
					(arg) =>
					{
						MessageBox.Show(Application.Current.MainWindow, x.Message, x.Source, MessageBoxButton.OK, MessageBoxImage.Error);
					}
					, null
				);
			}
		}

		/// <summary>
		/// Recreates each data source reference found under element as a child object of parent,
		/// pointing to the local data source id, then recreates its connections under the new
		/// reference. References whose DataSource id was not mapped during import are skipped.
		/// </summary>
		static void ImportDataSourceRefs(MetaRequest insertObject, MetaRequest updateACL, Object parent, XmlElement element, Dictionary<Int64, Object> datasources, Dictionary<Int64, string> acls)
		{
			foreach (XmlElement referenceElement in element.SelectNodes("DataSourceRefs/DataSourceRef"))
			{
				Object datasource;
				if (!datasources.TryGetValue(DbParse.ParseInt64(referenceElement, "DataSource"), out datasource))
					continue;

				Object refObject = ImportObject(insertObject, updateACL, parent, datasource, referenceElement, acls);

				// A null or DBNull result means the insert yielded no id; its connections are then
				// skipped because they would have no parent.
				if (refObject == null || Convert.IsDBNull(refObject))
					continue;

				// Connections are inserted with a null ref_object, so they are plain children of
				// the reference object.
				foreach (XmlElement connectionElement in referenceElement.SelectNodes("Connections/Connection"))
					ImportObject(insertObject, updateACL, refObject, null, connectionElement,acls);
			}
		}

		/// <summary>
		/// Inserts one generic object from the shared attributes of element and returns the id that
		/// the insert request leaves in its "result" parameter. It then attaches the imported ACL,
		/// if any, to that new id.
		/// </summary>
		static Object ImportObject(MetaRequest insertObject, MetaRequest updateACL, Object parent, Object refObject, XmlElement element, Dictionary<Int64, string> acls)
		{
			insertObject["parent"] = parent;
			insertObject["ref_object"] = refObject;
			insertObject["name"] = DbParse.ParseString(element, "Name");
			insertObject["note"] = DbParse.ParseString(element, "Note");
			insertObject["url"] = DbParse.ParseString(element, "Url");
			insertObject["audit"] = DbParse.ParseString(element, "Audit");
			insertObject["stat"] = DbParse.ParseString(element, "Statistics");
			insertObject.ExecuteNonQuery();
			Object result = insertObject["result"];
			ImportACL(updateACL, result, DbParse.ParseInt64(element, "ACL"), acls);
			return result;
		}

		/// <summary>
		/// Applies a prepared grant string to the object. It does nothing when the object id is
		/// missing, the ACL id is 0, or the ACL was not built earlier (for example, when none of
		/// its grants named a known role).
		/// </summary>
		static void ImportACL(MetaRequest updateACL, Object objectId, Int64 acl, Dictionary<Int64, string> acls)
		{
			if (objectId == null || Convert.IsDBNull(objectId) || acl == 0)
				return;
			string grant;
			if (!acls.TryGetValue(acl, out grant))
				return;

			updateACL["object"] = objectId;
			updateACL["acl"] = grant;
			updateACL.ExecuteNonQuery();
		}

		/// <summary>
		/// Records node's id under the dotted key name.nodename, all in lowercase, and each
		/// Connection-type child under one more segment. For example, name "sales" and node "Db"
		/// give "sales.db", and a child "Main" gives "sales.db.main".
		/// </summary>
		static void FillExistsRefs(object owner, string name, Node node, Dictionary<string, object> existRefs)
		{
			name = name + '.' + node.Name.ToLower();
			existRefs[name] = node.Id;
			ObservableCollection<Node> children = node.Items;
			MetaRequest.EndExecuteByOwner(owner);
			foreach (Node child in children)
			{
				// A row without a type takes the 0 fallback and so does not count as a Connection.
				Int32 type = DbParse.ToInt32(child.Row["type"], 0);
				if (type != (Int32)SystemTypes.Connection)
					continue;
				existRefs[name + '.' + child.Name.ToLower()] = child.Id;
			}
		}

		/// <summary>
		/// Reads an exported file and inserts what is missing into the metabase. Objects are
		/// matched to existing ones by lowercase name or dotted name path, and ids from the file
		/// are translated into local ids. Results and failures are posted to context as message
		/// boxes.
		/// </summary>
		public static void Import(SynchronizationContext context, MetaBaseItem root, string fileName)
		{
			try
			{
				FrameworkElement owner = root.Root.Owner;
				Object solutionAreaId = null;
				var roles = new Dictionary<string, object>();
				var datasources = new Dictionary<string, object>();
				var objectIds = new Dictionary<string, object>();
				var rootItems = root.Items;
				MetaRequest.EndExecuteByOwner(owner);
				// First pass: index what already exists, so that names in the file that match
				// (case-insensitively) are reused instead of inserted again.
				foreach (Node x in rootItems)
				{
					Int32 type = DbParse.ToInt32(x.Row["type"]);
					switch (type)
					{
						case (Int32)SystemTypes.SolutionsArea:
							solutionAreaId = x.Id;
							var solutionCollection = x.Items;
							MetaRequest.EndExecuteByOwner(owner);
							foreach (Node solution in solutionCollection)
							{
								string solutionName = solution.Name.ToLower();
								objectIds[solutionName] = solution.Id;
								var projectCollection = solution.Items;
								MetaRequest.EndExecuteByOwner(owner);
								foreach (Node project in projectCollection)
								{
									type = DbParse.ToInt32(project.Row["type"]);
									if (type != (Int32)SystemTypes.ProjectFolder)
										continue;
									// Keys are lowercase dotted paths; solution "Sales" with
									// project folder "Orders" gives "sales.orders", and an entity
									// folder "Items" below it gives "sales.orders.items".
									string projectFolder = solutionName + '.' + project.Name.ToLower();
									objectIds[projectFolder] = project.Id;

									var entityCollection = project.Items;
									MetaRequest.EndExecuteByOwner(owner);
									foreach (Node entity in entityCollection)
									{
										type = DbParse.ToInt32(entity.Row["type"]);
										if (type != (Int32)SystemTypes.EntityFolder)
											continue;
										string entityFolder = projectFolder + '.' + entity.Name.ToLower();
										objectIds[entityFolder] = entity.Id;
									}

								}
							}
							break;
						case (Int32)SystemTypes.RolesArea:
							var roleCollection = x.Items;
							MetaRequest.EndExecuteByOwner(owner);
							foreach (Node role in roleCollection)
								roles[role.Name.ToLower()] = role.Id;
							break;
						case (Int32)SystemTypes.DataSourcesArea:
							var datasourceCollection = x.Items;
							MetaRequest.EndExecuteByOwner(owner);
							foreach (Node datasource in datasourceCollection)
								datasources[datasource.Name.ToLower()] = datasource.Id;
							break;
					}

				}

				var xml = new XmlDocument();

				xml.Load(fileName);


				var insertObject = new MetabaseRequest("metabase.object.insert");
				var insertCommand = new MetabaseRequest("metabase.command.insert");
				var insertParameter = new MetabaseRequest("metabase.parameter.insert");
				var insertUser = new MetabaseRequest("metabase.user.insert");
				var insertDataSource = new MetabaseRequest("metabase.datasource.insert");
				var updateACL = new MetabaseRequest("metabase.object.acl");
				var clearCache = new MetaRequest(Meta.Connection, "metabase.cache.clear");
				var roleIds = new Dictionary<Int64, Object>();
				var aclIds = new Dictionary<Int64, string>();
				var dataSourceIds = new Dictionary<Int64, Object>();

				// All requests share the owner of the tree, as on the export side.
				clearCache.Owner = insertObject.Owner = insertCommand.Owner = insertParameter.Owner = insertUser.Owner = insertDataSource.Owner = updateACL.Owner = owner;

				// Roles are read before ACLs because grant strings need the local role ids
				// collected here.
				foreach (XmlElement role in xml.SelectNodes("ObnoLia/Metabase/Roles/Role"))
				{
					Int64 roleid = DbParse.ParseInt64(role, "ID");
					if (roleid == 0)
						continue;
					string roleName = DbParse.ParseString(role, "Name");
					string roleKey = roleName.ToLower();
					Object existRole;
					roles.TryGetValue(roleKey, out existRole);

					if (existRole == null)
					{
						// These four built-in role names, compared ignoring case, are never
						// inserted; when no local role has the same name, the id from the file is
						// used unchanged.
						if (String.Compare(roleName, "Anonymous", true) != 0
							&& String.Compare(roleName, "Authenticated Users", true) != 0
							&& String.Compare(roleName, "ObnoLia Users", true) != 0
							&& String.Compare(roleName, "Everyone", true) != 0
						)
						{
							insertUser["name"] = roleName;
							insertUser["note"] = DbParse.ParseString(role, "Note");
							insertUser["audit"] = DbParse.ParseString(role, "Audit");
							insertUser["stat"] = DbParse.ParseString(role, "Statistics");
							insertUser.ExecuteNonQuery();
							existRole = insertUser["result"];
						}
						else
							existRole = roleid;
					}

					// A failed insert leaves no mapping, so any grant that names this role is
					// dropped when the ACLs are built.
					if (existRole == null || Convert.IsDBNull(existRole))
						continue;

					// Both maps are updated: by name, for duplicates later in the file, and by
					// file id, for the grant translation below.
					roles[roleKey] = roleIds[roleid] = existRole;
				}

				var sb = new StringBuilder();

				// Each ACL becomes one string of "localRole;privileges" pairs joined by '|'; for
				// example, file roles 5→12 and 7→30 with grants "RW" and "R" give "12;RW|30;R".
				foreach (XmlElement acl in xml.SelectNodes("ObnoLia/Metabase/ACLs/ACL"))
				{
					Int64 aclid = DbParse.ParseInt64(acl, "ID");
					if (aclid == 0)
						continue;
					// The one builder is reset for each ACL rather than reallocated.
					sb.Length = 0;
					foreach (XmlElement grant in acl.SelectNodes("Grant"))
					{
						Int64 roleid = DbParse.ParseInt64(grant, "Role");
						string privileges = DbParse.ParseString(grant, "Privileges");
						if (roleid == 0 || String.IsNullOrEmpty(privileges))
							continue;
						Object role;
						if (!roleIds.TryGetValue(roleid, out role))
							continue;
						if (sb.Length > 0)
							sb.Append('|');
						sb.Append(role);
						sb.Append(';');
						sb.Append(privileges);
					}
					// An ACL left with no usable grants gets no entry, so ImportACL skips every
					// object that refers to it.
					if (sb.Length > 0)
						aclIds[aclid] = sb.ToString();
				}

				// Data sources are handled before the solution tree so that ImportDataSourceRefs
				// can map file data source ids to local ones.
				foreach (XmlElement datasource in xml.SelectNodes("ObnoLia/Metabase/DataSources/DataSource"))
				{
					Int64 datasourceid = DbParse.ParseInt64(datasource, "ID");
					if (datasourceid == 0)
						continue;

					string datasourceName = DbParse.ParseString(datasource, "Name");
					string datasourceKey = datasourceName.ToLower();
					Object existDatasource;
					datasources.TryGetValue(datasourceKey, out existDatasource);

					// For new data sources, omitted numeric attributes fall back to -1 for
					// minimums and 0 for maximums, mirroring what Export leaves out.
					if (existDatasource == null)
					{
						insertDataSource["name"] = datasourceName;
						insertDataSource["note"] = DbParse.ParseString(datasource, "Note");
						insertDataSource["audit"] = DbParse.ParseString(datasource, "Audit");
						insertDataSource["stat"] = DbParse.ParseString(datasource, "Statistics");
						insertDataSource["connection"] = DbParse.ParseString(datasource, "Connection");
						insertDataSource["provider"] = DbParse.ParseString(datasource, "Provider");
						insertDataSource["user_keys"] = DbParse.ParseString(datasource, "UserKeys");
						insertDataSource["login"] = DbParse.ParseString(datasource, "DefaultConnection");
						insertDataSource["impersonate"] = DbParse.ParseString(datasource, "Impersonate");
						insertDataSource["min_timeout"] = DbParse.ParseInt32(datasource, "MinRequestTimeout", -1);
						insertDataSource["max_timeout"] = DbParse.ParseInt32(datasource, "MaxRequestTimeout", 0);
						insertDataSource["min_access_timeout"] = DbParse.ParseInt32(datasource, "MinAccessTimeout", -1);
						insertDataSource["max_access_timeout"] = DbParse.ParseInt32(datasource, "MaxAccessTimeout", 0);
						insertDataSource["min_lifetime"] = DbParse.ParseInt32(datasource, "MinConnectionLifetime", -1);
						insertDataSource["max_lifetime"] = DbParse.ParseInt32(datasource, "MaxConnectionLifetime", 0);
						insertDataSource["min_reader_timeout"] = DbParse.ParseInt32(datasource, "MinReaderTimeout", -1);
						insertDataSource["max_reader_timeout"] = DbParse.ParseInt32(datasource, "MaxReaderTimeout", 0);
						insertDataSource["min_records_per_call"] = DbParse.ParseInt32(datasource, "MinRecordsPerCall", -1);
						insertDataSource["max_records_per_call"] = DbParse.ParseInt32(datasource, "MaxRecordsPerCall", 0);
						insertDataSource["max_records"] = DbParse.ParseInt32(datasource, "MaxRecords", 0);
						insertDataSource.ExecuteNonQuery();
						existDatasource = insertDataSource["result"];
					}

					if (existDatasource == null || Convert.IsDBNull(existDatasource))
						continue;

					datasources[datasourceKey] = dataSourceIds[datasourceid] = existDatasource;

					// The ACL is applied to every mapped data source, including one that already
					// existed under the same name.
					ImportACL(updateACL, existDatasource, DbParse.ParseInt64(datasource, "ACL"), aclIds);
				}

				// Without a SolutionsArea in the current tree, no solution content is imported,
				// although roles and data sources above have already been inserted.
				if (solutionAreaId != null)
				{
					foreach (XmlElement solution in xml.SelectNodes("ObnoLia/Metabase/Solutions/Solution"))
					{
						string solutionName = DbParse.ParseString(solution, "Name").ToLower();
						Object solutionId;
						// Data source references are imported only for a solution created now; an
						// existing solution keeps its references unchanged, and projects and
						// entities follow the same rule.
						if (!objectIds.TryGetValue(solutionName, out solutionId))
						{
							solutionId = ImportObject(insertObject, updateACL, solutionAreaId, null, solution, aclIds);
							if (solutionId == null || Convert.IsDBNull(solutionId))
								continue;
							objectIds[solutionName] = solutionId;
							ImportDataSourceRefs(insertObject, updateACL, solutionId, solution, dataSourceIds, aclIds);
						}

						foreach (XmlElement project in solution.SelectNodes("Projects/Project"))
						{
							string projectFolder = solutionName + '.' + DbParse.ParseString(project, "Name").ToLower();
							Object projectId;
							if (!objectIds.TryGetValue(projectFolder, out projectId))
							{
								projectId = ImportObject(insertObject, updateACL, solutionId, null, project, aclIds);
								if (projectId == null || Convert.IsDBNull(projectId))
									continue;
								objectIds[projectFolder] = projectId;
								ImportDataSourceRefs(insertObject, updateACL, projectId, project, dataSourceIds, aclIds);
							}

							foreach (XmlElement entity in project.SelectNodes("Entities/Entity"))
							{
								string entityFolder = projectFolder + '.' + DbParse.ParseString(entity, "Name").ToLower();
								Object entityId;
								if (!objectIds.TryGetValue(entityFolder, out entityId))
								{
									entityId = ImportObject(insertObject, updateACL, projectId, null, entity, aclIds);
									if (entityId == null || Convert.IsDBNull(entityId))
										continue;
									objectIds[entityFolder] = entityId;
									ImportDataSourceRefs(insertObject, updateACL, entityId, entity, dataSourceIds, aclIds);
								}

								// Commands are always inserted, with no lookup by name, so
								// importing the same file again adds another copy of each command.
								foreach (XmlElement command in entity.SelectNodes("Commands/Command"))
								{
									insertCommand["parent"] = entityId;
									insertCommand["name"] = DbParse.ParseString(command, "Name");
									insertCommand["note"] = DbParse.ParseString(command, "Note");
									insertCommand["url"] = DbParse.ParseString(command, "Url");
									insertCommand["audit"] = DbParse.ParseString(command, "Audit");
									insertCommand["stat"] = DbParse.ParseString(command, "Statistics");
									// Enum attributes fall back to StoredProcedure, Object and
									// Input when missing; numeric ones fall back to the defaults
									// that FillCommandAttributes and FillParameterAttributes omit.
									insertCommand["type"] = DbParse.ParseEnum<CommandType>(command, "Type", CommandType.StoredProcedure);
									insertCommand["text"] = DbParse.ParseString(command, "Text");
									insertCommand["mapping"] = DbParse.ParseString(command, "ColumnMapping");
									insertCommand["start_record"] = DbParse.ParseInt32(command, "StartRecord", 0);
									insertCommand["max_records"] = DbParse.ParseInt32(command, "MaxRecords", 0);
									insertCommand["cached"] = DbParse.ParseString(command, "Cache");
									insertCommand["cache_in_memory"] = DbParse.ParseString(command, "CacheInMemory", "Y");
									insertCommand["cache_lifetime"] = DbParse.ParseInt32(command, "CacheLifetime", 0);
									insertCommand["max_cached_results"] = DbParse.ParseInt32(command, "CacheMaxResults", 1);
									insertCommand["max_cached_rows"] = DbParse.ParseInt32(command, "CacheMaxRecords", 0);
									insertCommand["cache_triggers"] = DbParse.ParseString(command, "CacheClearTriggers");
									insertCommand.ExecuteNonQuery();
									Object commandId = insertCommand["result"];
									if (commandId == null || Convert.IsDBNull(commandId))
										continue;
									ImportACL(updateACL, commandId, DbParse.ParseInt64(command, "ACL"), aclIds);
									ImportDataSourceRefs(insertObject, updateACL, commandId, command, dataSourceIds, aclIds);

									foreach (XmlElement parameter in command.SelectNodes("Parameters/Parameter"))
									{
										insertParameter["parent"] = commandId;
										insertParameter["name"] = DbParse.ParseString(parameter, "Name");
										insertParameter["note"] = DbParse.ParseString(parameter, "Note");
										insertParameter["audit"] = DbParse.ParseString(parameter, "Audit");
										insertParameter["default_value"] = DbParse.ParseString(parameter, "Value");
										insertParameter["s_name"] = DbParse.ParseString(parameter, "ServerName");
										insertParameter["type"] = DbParse.ParseEnum<ObnoLia.DbType>(parameter, "Type", ObnoLia.DbType.Object);
										insertParameter["direction"] = DbParse.ParseEnum<ParameterDirection>(parameter, "Direction", ParameterDirection.Input);
										insertParameter["size"] = DbParse.ParseInt32(parameter, "Size", 0);
										insertParameter["scale"] = DbParse.ParseInt32(parameter, "Scale", 0);
										insertParameter["prec"] = DbParse.ParseInt32(parameter, "Precision", 0);
										insertParameter["sys_value"] = DbParse.ParseString(parameter, "Behavior");
										insertParameter.ExecuteNonQuery();
										Object parameterId = insertParameter["result"];
										ImportACL(updateACL, parameterId, DbParse.ParseInt64(parameter, "ACL"), aclIds);
									}
								}
							}
						}
					}
				}
				// The cache is cleared only after every insert has finished.
				clearCache.ExecuteNonQuery();
				root.Items = null;
				context.Post(
					(arg) =>
					{
						MessageBox.Show(Application.Current.MainWindow, "Import is completed.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
					}
					, null
				);
			}
			catch (Exception x)
			{
				// root.Items is cleared on failure too, since some inserts may already have been
				// committed before the exception.
				root.Items = null;
				context.Post(
					(arg) =>
					{
						MessageBox.Show(Application.Current.MainWindow, x.Message, x.Source, MessageBoxButton.OK, MessageBoxImage.Error);
					}
					, null
				);
			}
		}
	}
}
