/*
 * Turns a checked tree of metabase nodes into source code through a CodeDomProvider: a static
 * class per solution holding one shared MetaConnection, nested static classes per project and
 * entity, and for each command a generic request class plus a concrete class with a row type and,
 * when needed, a typed parameter collection. GenerateFrom drives the process, walking area,
 * solution, project, entity and command nodes in order, following url references through GetNode,
 * and reading each command's parameter list with one reused MetaRequest. MapType, GetName and the
 * Comment helpers shape the member types, identifiers and XML doc comments. Results and errors are
 * reported through the given SynchronizationContext, and the compile unit is written once the
 * first metabase area is done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ObnoLia;
using DbType = ObnoLia.DbType;

namespace Explorer
{
	/// <summary>
	/// Provides commands generating functions.
	/// </summary>
	public static partial class Commands
	{
		/// <summary>
		/// Maps given database type to CLR-type.
		/// </summary>
		/// <param name="type">CodeProvider database type.</param>
		/// <returns>.NET type.</returns>
		static private Type MapType(DbType type)
		{
			// Each value type comes back in its nullable form, so a generated getter can cast a
			// null parameter Value without failing. Time and Time2 map to string, and any value
			// not listed, such as DbType.Unknown, falls to object.
			switch (type)
			{
				case DbType.Boolean:
					return typeof(bool?);

				case DbType.SByte:
					return typeof(sbyte?);

				case DbType.Byte:
					return typeof(byte?);

				case DbType.Int16:
					return typeof(short?);

				case DbType.Int32:
					return typeof(int?);

				case DbType.Int64:
					return typeof(long?);

				case DbType.UInt16:
					return typeof(ushort?);

				case DbType.UInt32:
					return typeof(uint?);

				case DbType.UInt64:
					return typeof(ulong?);

				case DbType.Single:
					return typeof(float?);

				case DbType.Double:
					return typeof(double?);

				case DbType.Currency:
				case DbType.VarNumeric:
				case DbType.Decimal:
					return typeof(decimal?);

				case DbType.AnsiString:
				case DbType.AnsiStringFixedLength:
				case DbType.String:
				case DbType.StringFixedLength:
				case DbType.Variant:
				case DbType.Xml:
				case DbType.Time:
				case DbType.Time2:
					return typeof(string);

				case DbType.DateTime:
				case DbType.DateTime2:
				case DbType.DateTimeOffset:
					return typeof(DateTime?);

				case DbType.Binary:
				case DbType.RowVersion:
					return typeof(byte[]);

				default:
					return typeof(object);
			}
		}

		/// <summary>
		/// Gets document comment statements.
		/// </summary>
		/// <param name="text">The summary text.</param>
		/// <returns>Document comment statements.</returns>
		static private CodeCommentStatement[] SummaryComment(string text)
		{
			// Passes an empty note and description; Comment treats the empty note as absent, so no
			// <para> block is added.
			return Comment("summary", text, string.Empty, string.Empty);
		}

		/// <summary>
		/// Gets document comment statements.
		/// </summary>
		/// <param name="text">The summary text.</param>
		/// <param name="note">The node note.</param>
		/// <returns>Document comment statements.</returns>
		static private CodeCommentStatement[] SummaryComment(string text, object note)
		{
			return Comment("summary", text, note, string.Empty);
		}

		/// <summary>
		/// Gets document comment statements.
		/// </summary>
		/// <param name="text">The summary text.</param>
		/// <param name="note">The node note.</param>
		/// <param name="desc">The node description.</param>
		/// <returns>Document comment statements.</returns>
		static private CodeCommentStatement[] SummaryComment(string text, object note, string desc)
		{
			return Comment("summary", text, note, desc);
		}

		/// <summary>
		/// Gets document comment statements.
		/// </summary>
		/// <param name="tag">The comment tag.</param>
		/// <param name="text">The comment text.</param>
		/// <param name="note">The node note.</param>
		/// <param name="desc">The node description.</param>
		/// <returns>Document comment statements.</returns>
		static private CodeCommentStatement[] Comment(string tag, string text, object note, string desc)
		{
			// A null tagContent gives a bare opening tag such as <summary>.
			return Comment(tag, null, text, note, desc);
		}

		/// <summary>
		/// Gets document comment statements.
		/// </summary>
		/// <param name="tag">The comment tag.</param>
		/// <param name="tagContent">The comment content.</param>
		/// <param name="text">The comment text.</param>
		/// <param name="note">The node note.</param>
		/// <param name="desc">The node description.</param>
		/// <returns>Document comment statements.</returns>
		static private CodeCommentStatement[] Comment(string tag, string tagContent, string text, object note, string desc)
		{
			// Always three entries: opening tag, body and closing tag, each marked as a
			// documentation comment by the true argument.
			var comment = new CodeCommentStatement[3];
			comment[0] = new CodeCommentStatement("<" + tag + (string.IsNullOrEmpty(tagContent) ? string.Empty : " " + tagContent) + ">", true);
			// Trace: text "Entity Order" with an empty desc gives "\tEntity Order. ", which ends
			// in ". " and is kept. A desc of "Foo" gives "\tEntity Order. Foo", which gets a final
			// '.'. A null desc concatenates as empty.
			var summary = "\t" + text + ". " + desc;
			if(summary[summary.Length - 1] != '.' && !summary.EndsWith(". "))
				summary += '.';
			// A null note, or one that trims to nothing, adds no paragraph; a DBNull row value
			// also gives an empty string here. Otherwise a missing period is added and the note is
			// appended in <para>, e.g. "Main list" becomes <para>Main list.</para>.
			var noteText = note != null ? note.ToString().Trim() : string.Empty;
			if(noteText.Length > 0)
			{
				if(noteText[noteText.Length - 1] != '.')
					noteText += '.';
				summary += "<para>" + noteText + "</para>";
			}
			comment[1] = new CodeCommentStatement(summary, true);
			comment[2] = new CodeCommentStatement("</" + tag + ">", true);
			return comment;
		}

		/// <summary>
		/// Gets name defined by <see cref="DataRow"/> row value.
		/// </summary>
		/// <param name="row"><see cref="DataRow"/> row.</param>
		/// <returns>Name.</returns>
		static private string GetName(DataRow row)
		{
			// Spaces are removed so the name can be part of a generated identifier: "Order Items"
			// becomes "OrderItems". Other characters are kept, and the Name properties in
			// GenerateFrom use the raw name instead.
			return row["name"].ToString().Replace(" ", string.Empty);
		}

		/// <summary>
		/// Gets name defined by <see cref="DataRowView"/> row value.
		/// </summary>
		/// <param name="row"><see cref="DataRowView"/> row.</param>
		/// <returns>Name.</returns>
		static private string GetName(DataRowView row)
		{
			// Delegates to the DataRow overload so both share one rule.
			return GetName(row.Row);
		}

		/// <summary>
		/// Gets node by URL.
		/// </summary>
		/// <param name="root">The root node.</param>
		/// <param name="url">The node uniform resource locator.</param>
		/// <param name="level">The node level.</param>
		/// <returns>Node or null.</returns>
		static public Node GetNode(Root root, string url, int level)
		{
			// The url must have exactly level + 1 dot-separated parts, and level must be 2 to 5;
			// e.g. level 4 needs five parts such as "a.b.Inst.Proj.Ent". Only parts 2 onward are
			// compared with node names; parts 0 and 1 are not checked.
			var path = url.Split('.');
			if(path == null || path.Length != level + 1 || level < 2 || level > 5)
				return null;

			var owner = root.Owner;
			// The search starts under the first child of the root and only enters areas whose type
			// is SYS.OBJ_METABASE.
			var items = root.Items[0].Items;
			// EndExecuteByOwner is called with the tree's owner after each Items read and before
			// that collection is enumerated, the same order used at every level here and in
			// GenerateFrom.
			ObnoLia.MetaRequest.EndExecuteByOwner(owner);
			foreach(var item in items)
			{
				if(Convert.ToInt32(item.Row["type"]) != SYS.OBJ_METABASE)
					continue;
				var insts = item.Items;
				ObnoLia.MetaRequest.EndExecuteByOwner(owner);
				foreach(var inst in insts)
				{
					// Names are compared exactly. When a matching node has no match deeper down,
					// the loop goes on to the next sibling, so a later node with the same name is
					// searched too; the first full match in enumeration order wins.
					if(inst.Name != path[2])
						continue;
					// level picks the depth returned: 2 for inst, 3 for proj, 4 for ent, 5 for
					// cmd.
					if(level == 2)
						return inst;
					var projs = inst.Items;
					ObnoLia.MetaRequest.EndExecuteByOwner(owner);
					foreach(var proj in projs)
					{
						if(proj.Name != path[3])
							continue;
						if(level == 3)
							return proj;
						var ents = proj.Items;
						ObnoLia.MetaRequest.EndExecuteByOwner(owner);
						foreach(var ent in ents)
						{
							if(ent.Name != path[4])
								continue;
							if(level == 4)
								return ent;
							var cmds = ent.Items;
							ObnoLia.MetaRequest.EndExecuteByOwner(owner);
							foreach(var cmd in cmds)
							{
								if(cmd.Name != path[5])
									continue;
								return cmd;
							}
						}
					}
				}
			}
			// Reached when no node matches along the whole path.
			return null;
		}

		/// <summary>
		/// The connection field name used by the generation method.
		/// </summary>
		static private readonly string m_ConnectionField = "m_Connection";

		/// <summary>
		/// Generates META classes from meta information.
		/// </summary>
		/// <param name="context">The synchronization context.</param>
		/// <param name="root">The root of MetaBase.</param>
		/// <param name="codeProvider">The code provider.</param>
		/// <param name="fileName">The output filename.</param>
		/// <param name="name">The namespace name.</param>
		/// <param name="solutionPrefix">The solution prefix.</param>
		/// <param name="projectPrefix">The project prefix.</param>
		/// <param name="entityPrefix">The entity prefix.</param>
		/// <param name="commandPrefix">The command prefix.</param>
		/// <param name="parameterPrefix">The parameter prefix.</param>
		/// <param name="typedParams">Generate strongly typed parameters?</param>
		/// <param name="notify">Generate "notify property changed" implementation?</param>
		/// <param name="virtualProperties">Mark properties as virtual?</param>
		static public void GenerateFrom(SynchronizationContext context, MetaBaseItem root, CodeDomProvider codeProvider, string fileName, string name, string solutionPrefix, string projectPrefix, string entityPrefix, string commandPrefix, string parameterPrefix, bool typedParams, bool notify, bool virtualProperties)
		{
			// Any exception in here, including a failed file write, is caught below and shown in a
			// message box instead of propagating.
			try
			{
				// One request is reused for every command: its "command" parameter is reset and
				// executed per command. Its Owner is set to the tree's owner so
				// EndExecuteByOwner(owner) also covers this request.
				var mr = new ObnoLia.MetaRequest(Meta.Connection, "metabase.parameter.list");
				var owner = root.Root.Owner;
				mr.Owner = owner;
				var areas = root.Items;
				ObnoLia.MetaRequest.EndExecuteByOwner(owner);
				foreach(Node item in areas)
				{
					if(Convert.ToInt32(item.Row["type"]) != SYS.OBJ_METABASE)
						continue;
					var solutions = item.Items;
					// A fresh generator, compile unit and namespace per area; the break after
					// writing means only the first matching area is generated.
					var gen = codeProvider.CreateGenerator(fileName);
					var cc = new CodeCompileUnit();
					var cn = new CodeNamespace(name);
					cc.Namespaces.Add(cn);
					ObnoLia.MetaRequest.EndExecuteByOwner(owner);
					foreach(Node solution in solutions)
					{
						// Only CheckedNode instances take part; a null IsChecked counts as
						// checked, while false skips the node and everything under it.
						if(!(solution is CheckedNode) || !((CheckedNode)solution).IsChecked.GetValueOrDefault(true))
							continue;
						var projects = solution.Items;
						// Class name is the prefix plus the space-free name, e.g. prefix "S" and
						// "My App" give "SMyApp".
						var ctdSolution = new CodeTypeDeclaration(solutionPrefix + GetName(solution.Row));
						ctdSolution.Attributes = MemberAttributes.Static | MemberAttributes.Public;
						ctdSolution.Comments.AddRange(SummaryComment("Solution " + solution.Row["name"], solution.Row["note"]));
						cn.Types.Add(ctdSolution);
						var cmfConnection = new CodeMemberField(new CodeTypeReference(typeof(MetaConnection)), m_ConnectionField);
						cmfConnection.Attributes = MemberAttributes.Static | MemberAttributes.Private;
						// Each solution class owns one static MetaConnection created from the
						// literal "*.*"; every command class nested inside passes this field to
						// its base constructor.
						cmfConnection.InitExpression = new CodeObjectCreateExpression(new CodeTypeReference(typeof(MetaConnection)), new CodePrimitiveExpression("*.*"));
						ctdSolution.Members.Add(cmfConnection);
						var cmpConnection = new CodeMemberProperty();
						cmpConnection.Comments.AddRange(SummaryComment("Gets the ObnoLia.MetaConnection used by this Solution"));
						cmpConnection.Name = "Connection";
						cmpConnection.Type = new CodeTypeReference(typeof(MetaConnection));
						cmpConnection.Attributes = MemberAttributes.Static | MemberAttributes.Public;
						cmpConnection.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(null, m_ConnectionField)));
						ctdSolution.Members.Add(cmpConnection);
						var cmp = new CodeMemberProperty();
						cmp.Name = "Name";
						cmp.Type = new CodeTypeReference(typeof(string));
						cmp.Attributes = MemberAttributes.Static | MemberAttributes.Public;
						cmp.Comments.AddRange(SummaryComment("Gets the Solution name"));
						cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(solution.Row["name"].ToString())));
						ctdSolution.Members.Add(cmp);
						ObnoLia.MetaRequest.EndExecuteByOwner(owner);
						foreach(Node project in projects)
						{
							if(!(project is CheckedNode) || !((CheckedNode)project).IsChecked.GetValueOrDefault(true))
								continue;
							var entities = project.Items;
							var ctdProject = new CodeTypeDeclaration(projectPrefix + GetName(project.Row));
							ctdProject.Comments.AddRange(SummaryComment("Project " + project.Row["name"], project.Row["note"]));
							ctdProject.Attributes = MemberAttributes.Static | MemberAttributes.Public;
							ctdSolution.Members.Add(ctdProject);
							cmp = new CodeMemberProperty();
							cmp.Name = "Name";
							cmp.Type = new CodeTypeReference(typeof(string));
							cmp.Attributes = MemberAttributes.Static | MemberAttributes.Public;
							cmp.Comments.AddRange(SummaryComment("Gets the Project name"));
							cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(project.Row["name"].ToString())));
							ctdProject.Members.Add(cmp);
							ObnoLia.MetaRequest.EndExecuteByOwner(owner);
							foreach(Node entity in entities)
							{
								if(!(entity is CheckedNode) || !((CheckedNode)entity).IsChecked.GetValueOrDefault(true))
									continue;
								// An entity with a url is a reference: its commands come from the
								// entity GetNode finds at level 4, while the class name, comment
								// and Name still come from the referencing entity.
								Node sourceEntity = entity;
								var url = entity.Row["url"].ToString().Trim();
								if(!String.IsNullOrEmpty(url))
								{
									sourceEntity = GetNode(root.Root, url, 4);
									// An unresolved reference posts a warning and skips only this
									// entity; generation continues.
									if(sourceEntity == null)
									{
										context.Post((arg) => MessageBox.Show(Application.Current.MainWindow, "Entity '" + url + "' not found.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning), null);
										continue;
									}
								}
								var commands = sourceEntity.Items;
								var ctdEntity = new CodeTypeDeclaration(entityPrefix + GetName(entity.Row));
								ctdEntity.Comments.AddRange(SummaryComment("Entity " + entity.Row["name"], entity.Row["note"]));
								ctdEntity.Attributes = MemberAttributes.Static | MemberAttributes.Public;
								ctdProject.Members.Add(ctdEntity);
								cmp = new CodeMemberProperty();
								cmp.Name = "Name";
								cmp.Type = new CodeTypeReference(typeof(string));
								cmp.Attributes = MemberAttributes.Static | MemberAttributes.Public;
								cmp.Comments.AddRange(SummaryComment("Gets the Entity name"));
								cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(entity.Row["name"].ToString())));
								ctdEntity.Members.Add(cmp);
								ObnoLia.MetaRequest.EndExecuteByOwner(owner);
								foreach(Node command in commands)
								{
									// The check filter applies only to an entity's own commands;
									// commands taken from a referenced entity are all generated
									// regardless of their check state.
									if(entity == sourceEntity && (!(command is CheckedNode) || !((CheckedNode)command).IsChecked.GetValueOrDefault(true)))
										continue;
									// Command references resolve the same way at level 5: the
									// class keeps the referencing command's name, while parameters
									// and column mapping come from the resolved command.
									Node sourceCommand = command;
									url = command.Row["url"].ToString().Trim();
									if(!String.IsNullOrEmpty(url))
									{
										sourceCommand = GetNode(root.Root, url, 5);
										if(sourceCommand == null)
										{
											// The url is passed as the post state instead of being
											// captured, because url is reassigned for the next
											// command of the same entity before the posted
											// callback may run.
											context.Post((arg) => MessageBox.Show(Application.Current.MainWindow, "Command '" + arg + "' not found.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning), url);
											continue;
										}
									}
									// Starts the parameter-list read for this command's id_object;
									// mr.Table is used only after EndExecuteByOwner further down,
									// so the type skeleton is built in between.
									mr["command"] = sourceCommand.Row["id_object"];
									mr.BeginExecuteReader(true, false, null, null, root.Root.SynchronizationContext);
									// Two classes share the command name: a generic one deriving
									// from MetaQRequest<T> holding CommandText, Name, the
									// constructor and parameters, and a non-generic one deriving
									// from it with T bound to its own nested Entity. E.g. prefix
									// "C" and command "Get List" give CGetList<T> and CGetList :
									// CGetList<CGetList.Entity>.
									var ctd = new CodeTypeDeclaration(commandPrefix + GetName(command.Row));
									var comments = SummaryComment("Command " + command.Row["name"], command.Row["note"]);
									ctd.Comments.AddRange(comments);
									ctd.Comments.AddRange(Comment("typeparam", "name=\"T\"", "The type of elements in the result set", null, null));
									ctd.BaseTypes.Add(typeof(ObnoLia.MetaQRequest<>));
									ctd.BaseTypes[0].TypeArguments.Add("T");
									ctd.TypeParameters.Add("T");
									ctdEntity.Members.Add(ctd);
									var ctdCommand = new CodeTypeDeclaration(ctd.Name);
									ctdCommand.Comments.AddRange(comments);
									ctdCommand.BaseTypes.Add(ctd.Name);
									ctdCommand.BaseTypes[0].TypeArguments.Add(ctd.Name + ".Entity");
									var ctdRow = new CodeTypeDeclaration("Entity");
									// With notify, the row class implements INotifyPropertyChanged
									// itself: a public PropertyChanged event and a protected
									// NotifyPropertyChanged(property) that raises it only when a
									// handler is attached.
									if(notify)
									{
										ctdRow.BaseTypes.Add(typeof(INotifyPropertyChanged));
										var cme = new CodeMemberEvent();
										cme.Type = new CodeTypeReference(typeof(PropertyChangedEventHandler));
										cme.Attributes = MemberAttributes.Public | MemberAttributes.Final;
										cme.Name = "PropertyChanged";
										ctdRow.Members.Add(cme);
										var cmm = new CodeMemberMethod();
										cmm.Name = "NotifyPropertyChanged";
										cmm.Attributes = MemberAttributes.Family | MemberAttributes.Final;
										cmm.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(string)), "property"));
										cmm.Statements.Add(new CodeConditionStatement(
											new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cme.Name), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)),
											new CodeExpressionStatement(new CodeDelegateInvokeExpression(new CodeEventReferenceExpression(new CodeThisReferenceExpression(), cme.Name), new CodeExpression[] { new CodeThisReferenceExpression(), new CodeObjectCreateExpression(new CodeTypeReference(typeof(PropertyChangedEventArgs)), new CodeExpression[] { new CodeVariableReferenceExpression("property") }) }))
										));
										ctdRow.Members.Add(cmm);
									}
									ctdRow.Comments.AddRange(SummaryComment("The type of elements in the result set"));
									// Fixes the XML type name to "Entity" with an empty namespace
									// for every command's row class.
									ctdRow.CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(System.Xml.Serialization.XmlTypeAttribute)),
										new CodeAttributeArgument("TypeName", new CodePrimitiveExpression("Entity")),
										new CodeAttributeArgument("Namespace", new CodePrimitiveExpression(""))));
									// The mapping text is read only when the command's table has a
									// "mapping" column; otherwise ColumnMap gets null. Each mapped
									// column yields a private field "_" plus the lowercased key
									// and a public property named by the key, e.g. key "OrderId"
									// gives field _orderid.
									foreach(var column in ColumnMap.GetMappedColumns(sourceCommand.Row.DataView.Table.Columns.Contains("mapping") ? sourceCommand.Row["mapping"].ToString() : null))
									{
										var cmfColumn = new CodeMemberField(column.Value.Type, "_" + column.Key.ToLower());
										cmfColumn.Attributes = MemberAttributes.Private;
										ctdRow.Members.Add(cmfColumn);
										cmp = new CodeMemberProperty();
										if(!String.IsNullOrEmpty(column.Value.Comment))
											cmp.Comments.AddRange(SummaryComment(column.Value.Comment));
										cmp.Name = column.Key;
										cmp.Type = new CodeTypeReference(column.Value.Type);
										cmp.Attributes = MemberAttributes.Public;
										// Properties are non-virtual (Final) unless
										// virtualProperties is set.
										if(!virtualProperties)
											cmp.Attributes |= MemberAttributes.Final;
										cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfColumn.Name)));
										cmp.SetStatements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfColumn.Name), new CodeVariableReferenceExpression("value")));
										// The setter assigns first and then notifies, so handlers
										// see the new value.
										if(notify)
											cmp.SetStatements.Add(new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "NotifyPropertyChanged"), new CodePrimitiveExpression(cmp.Name)));
										ctdRow.Members.Add(cmp);
									}
									ctdCommand.Members.Add(ctdRow);
									ctdEntity.Members.Add(ctdCommand);
									// Joins the raw solution, project, entity and command names
									// with dots, e.g. "Sales.Core.Order.List"; for references
									// these are the referencing names, not the source's.
									var commandTextNamespace = solution.Row["name"] + "." + project.Row["name"] + '.' + entity.Row["name"] + '.' + command.Row["name"];
									cmp = new CodeMemberProperty();
									cmp.Comments.AddRange(SummaryComment("Gets the text command to run against the data source"));
									cmp.Name = "CommandText";
									cmp.Type = new CodeTypeReference(typeof(string));
									cmp.Attributes = MemberAttributes.Static | MemberAttributes.Public;
									cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(commandTextNamespace)));
									ctd.Members.Add(cmp);
									// Base-constructor arguments are added later, once the
									// parameter count is known.
									var constructor = new CodeConstructor();
									constructor.Comments.AddRange(SummaryComment("Initializes a new instance of the ObnoLia.MetaRequest class"));
									constructor.Attributes = MemberAttributes.Public;
									cmp = new CodeMemberProperty();
									cmp.Name = "Name";
									cmp.Type = new CodeTypeReference(typeof(string));
									cmp.Attributes = MemberAttributes.Static | MemberAttributes.Public;
									cmp.Comments.AddRange(SummaryComment("Gets the Command name"));
									cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(command.Row["name"].ToString())));
									ctd.Members.Add(cmp);
									// Ends the owner's pending requests, including the
									// BeginExecuteReader above, before mr.Table is read.
									ObnoLia.MetaRequest.EndExecuteByOwner(owner);
									// Keeps every non-Cursor parameter except Input ones with a
									// non-empty sys_value; e.g. an Output parameter with sys_value
									// is kept. A null table means no parameters.
									var pars = mr.Table != null ? mr.Table.Select("type <> 'Cursor' and (isnull(sys_value, '') = '' or direction <> 'Input')") : new DataRow[0];
									// The generated constructor passes the solution's connection
									// field, the command text and a collection: the nested
									// ParameterCollection when there are parameters, otherwise a
									// plain MetaParameterCollection.
									constructor.BaseConstructorArgs.AddRange(new CodeExpression[] {
										new CodeFieldReferenceExpression(null, m_ConnectionField),
										new CodePrimitiveExpression(commandTextNamespace),
										pars.Length > 0 ? new CodeObjectCreateExpression("ParameterCollection") :  new CodeObjectCreateExpression(new CodeTypeReference(typeof(ObnoLia.MetaParameterCollection)))
									});
									ctd.Members.Add(constructor);
									// The Parameters property hides the base one with new and
									// casts base.Parameters to ParameterCollection, the type this
									// constructor passed in.
									if(pars.Length > 0)
									{
										cmp = new CodeMemberProperty();
										cmp.Name = "Parameters";
										cmp.Type = new CodeTypeReference("ParameterCollection");
										cmp.Comments.AddRange(SummaryComment("Gets the collection of ObnoLia.MetaParameter objects"));
										cmp.Attributes = MemberAttributes.Public | MemberAttributes.New | MemberAttributes.Final;
										cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodeCastExpression("ParameterCollection", new CodePropertyReferenceExpression(new CodeBaseReferenceExpression(), "Parameters"))));
										ctd.Members.Add(cmp);
										var ctdParameters = new CodeTypeDeclaration("ParameterCollection");
										ctdParameters.Comments.AddRange(SummaryComment("Represents a collection of parameters"));
										ctdParameters.BaseTypes.Add(new CodeTypeReference(typeof(ObnoLia.MetaParameterCollection)));
										ctd.Members.Add(ctdParameters);
										constructor = new CodeConstructor();
										constructor.Attributes = MemberAttributes.FamilyAndAssembly;
										ctdParameters.Members.Add(constructor);
										var parameterFields = new List<CodeExpression>(pars.Length);
										// The same names set is passed to every GenerateName call
										// for this collection, covering property, field and
										// handler names, starting from MetaParameterCollection.
										var names = NameGenerator.GetNames(typeof(MetaParameterCollection));
										foreach(var par in pars)
										{
											var direction = par["direction"].ToString();
											// Repeats the Select filter row by row; a DBNull
											// sys_value converts to an empty string and counts as
											// unset, matching isnull(sys_value, '') above.
											if(par["type"].ToString() == "Cursor" || (par["sys_value"].ToString() != String.Empty && direction == "Input"))
												continue;
											cmp = new CodeMemberProperty();
											cmp.Comments.AddRange(SummaryComment("Parameter " + par["name"], par["note"], "Type: " + par["type"] + ", Direction: " + direction + '.'));
											// Property name is parameterPrefix plus the space-free
											// parameter name through GenerateName; the field is
											// "_" plus that result lowercased, also through
											// GenerateName.
											cmp.Name = NameGenerator.GenerateName(names, parameterPrefix + GetName(par));
											var cmfVariable = new CodeMemberField(new CodeTypeReference(typeof(ObnoLia.MetaParameter)), NameGenerator.GenerateName(names, '_' + cmp.Name.ToLower()));
											cmfVariable.Attributes = MemberAttributes.Private;
											ctdParameters.Members.Add(cmfVariable);
											// With typedParams the type text is parsed
											// (DbType.Unknown on failure) and mapped; Unknown,
											// unlisted values and typedParams off all give object.
											var type = typedParams ? MapType(ObnoLia.DbParse.ParseEnum(par["type"].ToString(), DbType.Unknown)) : typeof(object);
											cmp.Type = new CodeTypeReference(type);
											cmp.Attributes = MemberAttributes.Public | MemberAttributes.Final;
											var parName = par["name"].ToString();
											// Object properties return Value directly; other types
											// cast it, e.g. an Int32 parameter returns
											// (int?)this._pid.Value.
											if(type == typeof(object))
												cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfVariable.Name), "Value")));
											else
												cmp.GetStatements.Add(new CodeMethodReturnStatement(new CodeCastExpression(new CodeTypeReference(type), new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfVariable.Name), "Value"))));
											cmp.SetStatements.Add(new CodeAssignStatement(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfVariable.Name), "Value"), new CodeVariableReferenceExpression("value")));
											// The field is created from the raw parameter name,
											// not the property name, and this assignment comes
											// before the event attach below so the handler is
											// wired to an existing object.
											constructor.Statements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfVariable.Name), new CodeObjectCreateExpression(new CodeTypeReference(typeof(ObnoLia.MetaParameter)), new CodePrimitiveExpression(parName))));
											// With notify, the setter also notifies, and a
											// <field>_Changed handler turns the field's own
											// "Value" change into a change of this property, so
											// updates made directly on the MetaParameter are
											// reported too.
											if(notify)
											{
												cmp.SetStatements.Add(new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "NotifyPropertyChanged"), new CodePrimitiveExpression(cmp.Name)));
												var cmm = new CodeMemberMethod();
												cmm.Name = NameGenerator.GenerateName(names, cmfVariable.Name + "_Changed");
												cmm.Attributes = MemberAttributes.Family | MemberAttributes.Final;
												cmm.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(object)), "sender"));
												cmm.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(PropertyChangedEventArgs)), "e"));
												cmm.Statements.Add(new CodeConditionStatement(
													new CodeBinaryOperatorExpression(new CodePropertyReferenceExpression(new CodeVariableReferenceExpression("e"), "PropertyName"), CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression("Value")),
													new CodeExpressionStatement(new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "NotifyPropertyChanged"), new CodePrimitiveExpression(cmp.Name)))
												));
												ctdParameters.Members.Add(cmm);
												constructor.Statements.Add(new CodeAttachEventStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfVariable.Name), "PropertyChanged", new CodeDelegateCreateExpression(new CodeTypeReference(typeof(PropertyChangedEventHandler)), new CodeThisReferenceExpression(), cmm.Name)));
											}
											ctdParameters.Members.Add(cmp);
											parameterFields.Add(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), cmfVariable.Name));
										}
										// Runs after all fields are assigned, so AddRange receives
										// every parameter object in declaration order.
										constructor.Statements.Add(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "AddRange", new CodeArrayCreateExpression(new CodeTypeReference(typeof(ObnoLia.MetaParameter)), parameterFields.ToArray())));
									}
								}
							}
						}
					}
					// FileMode.Create overwrites an existing file; the break ends the area loop
					// after this first write.
					using(TextWriter sourceWriter = new StreamWriter(new FileStream(fileName, FileMode.Create)))
					{
						gen.GenerateCodeFromCompileUnit(cc, sourceWriter, null);
						break;
					}
				}
				// Posted after the loop, also when no metabase area was found.
				context.Post((arg) => MessageBox.Show(Application.Current.MainWindow, "Commands generation is completed.", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk), null);
			}
			catch(Exception e)
			{
				// Shows the exception message with its Source as caption through the context;
				// nothing is rethrown.
				context.Post((x) => MessageBox.Show(Application.Current.MainWindow, e.Message, e.Source, MessageBoxButton.OK, MessageBoxImage.Hand), null);
			}
		}
	}
}
