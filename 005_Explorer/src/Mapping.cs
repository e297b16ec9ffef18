/*
 * Edits a list of property-to-column mappings that is held as one text string, then writes the
 * list back to that form. MapItem.GetMapItems parses the string into an observable collection that
 * the dialog binds to ListMap, where rows can be added, removed, reordered or edited in place. The
 * Fill command runs the request given to the constructor, and SelectCompleted appends one row for
 * each result column not yet mapped, typed with a C# keyword. GetMapping then serialises the rows
 * as property[:type[:note]]=column entries joined by semicolons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using ObnoLia;

namespace Explorer
{
    /// <summary>
    /// One editable mapping row. Each setter raises PropertyChanged with its own property name, so
    /// bound cells refresh after edits, including the trimming done by GetMapping.
    /// </summary>
    public class MapItem : INotifyPropertyChanged
    {
        private string _property;
        private string _type;
        private string _note;
        private string _column;

        public MapItem(string property, string type, string note, string column)
        {
            _property = property;
            _type = type;
            _note = note;
            _column = column;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void NotifyPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        #endregion

        public string Property
        {
            get { return _property; }
            set
            {
                _property = value;
                NotifyPropertyChanged("Property");
            }
        }
        public string Type
        {
            get { return _type; }
            set
            {
                _type = value;
                NotifyPropertyChanged("Type");
            }
        }
        public string Note
        {
            get { return _note; }
            set
            {
                _note = value;
                NotifyPropertyChanged("Note");
            }
        }
        public string Column
        {
            get { return _column; }
            set
            {
                _column = value;
                NotifyPropertyChanged("Column");
            }
        }

        /// <summary>
        /// Walks the string one key=value pair at a time with DbParse.GetKeyValuePair, which
        /// returns the position of the next pair; a negative position stops the scan. Pairs with an
        /// empty key or value are dropped, and null or empty input gives an empty collection.
        /// </summary>
        public static ObservableCollection<MapItem> GetMapItems(string mapping)
        {
            ObservableCollection<MapItem> items = new ObservableCollection<MapItem>();
            bool quote;
            System.Text.StringBuilder buffer = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(mapping))
            {
                int end = mapping.Length;
                int pos = 0;
                while (pos < end)
                {
                    string key;
                    string column;
                    pos = DbParse.GetKeyValuePair(mapping, pos, buffer, false, out key, out column, out quote);
                    if (pos < 0)
                        break;
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(column))
                    {
                        // Splitting into at most three parts keeps any further colons inside the
                        // note, so "a:int:x:y" gives the note "x:y"; empty parts keep their place, so
                        // "a::x" gives no type and the note "x".
                        string[] props = key.Split(new char[]{':'}, 3, System.StringSplitOptions.None);
                        string type = props.Length > 1 ? props[1] : string.Empty;
                        string note = props.Length > 2 ? props[2] : string.Empty;
                        // Split always yields at least one element, so props[0] always exists,
                        // while type and note default to empty.
                        items.Add(new MapItem(props[0], type, note, column));
                    }
                }
            }
            return items;
        }
    } // class MapItem

    public partial class MappingDialog : Window
    {
        /// <summary>
        /// True only when the constructor received a non-empty request; FillCanExecute uses it to
        /// keep Fill disabled otherwise.
        /// </summary>
        private bool _canFill;
        /// <summary>
        /// The collection shown in ListMap; every edit command, SelectCompleted and GetMapping all
        /// work on it directly.
        /// </summary>
        private ObservableCollection<MapItem> _mapping;
        private MetaRequest Select;

        public MappingDialog(string mapping, string request)
        {
            InitializeComponent();

            ListMap.ItemsSource = _mapping = MapItem.GetMapItems(mapping);
            _canFill = !string.IsNullOrEmpty(request);
            // The request is built even from an empty request text; in that case _canFill keeps
            // Fill disabled.
            Select = new MetaRequest("*.*." + request);
            Select.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectCompleted);
            // Setting Owner ties the request to this dialog, so the CountByOwner checks that gate
            // the commands and the CloseByOwner calls on closing both see it.
            Select.Data = Select.Owner = this;
        }

        /// <summary>
        /// Handles the completed Fill read. Only an uncancelled, error-free result that has columns
        /// adds rows, and existing rows are never changed.
        /// </summary>
        private void SelectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Columns.Count > 0)
            {
                bool found;
                string type;
                string property;
                foreach (DataColumn col in Select.Table.Columns)
                {
                    found = false;
                    foreach (MapItem item in _mapping)
                    {
                        // Matching ignores case, so a row mapped to cust_id also covers a result
                        // column named CUST_ID.
                        if (string.Compare(item.Column, col.ColumnName, true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // Maps the column's CLR type to its C# keyword; byte arrays become byte[]
                        // and any other unlisted type becomes object.
                        switch (Type.GetTypeCode(col.DataType))
                        {
                            case TypeCode.String: type = "string"; break;
                            case TypeCode.DateTime: type = "DateTime"; break;
                            case TypeCode.Boolean: type = "bool"; break;
                            case TypeCode.Char: type = "char"; break;
                            case TypeCode.SByte: type = "sbyte"; break;
                            case TypeCode.Byte: type = "byte"; break;
                            case TypeCode.Int16: type = "short"; break;
                            case TypeCode.UInt16: type = "ushort"; break;
                            case TypeCode.Int32: type = "int"; break;
                            case TypeCode.UInt32: type = "uint"; break;
                            case TypeCode.Int64: type = "long"; break;
                            case TypeCode.UInt64: type = "ulong"; break;
                            case TypeCode.Decimal: type = "decimal"; break;
                            case TypeCode.Single: type = "float"; break;
                            case TypeCode.Double: type = "double"; break;
                            default:
                                if (col.DataType == typeof(byte[]))
                                    type = "byte[]";
                                else if (col.DataType.IsEnum)
                                    type = "string";
                                else
                                    type = "object";
                                break;
                        }
                        // Names written wholly in upper case are lowered, while mixed-case names
                        // are kept, so CUST_ID becomes cust_id and CustId stays CustId. The same
                        // name fills both the property and the column.
                        property = col.ColumnName.ToUpper() == col.ColumnName ? col.ColumnName.ToLower() : col.ColumnName;
                        _mapping.Add(new MapItem(property, type, string.Empty, property));
                    }
                }
            }
            // Runs on every outcome, including failure and cancellation, so the commands that were
            // disabled during the read are queried again.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Builds the text that GetMapItems reads back. Every row is trimmed in place first, and
        /// the bound list shows this; rows left with an empty property or column are skipped.
        /// </summary>
        public string GetMapping()
        {
            System.Text.StringBuilder mapping = new System.Text.StringBuilder();
            foreach (MapItem item in _mapping)
            {
                item.Property = item.Property.Trim();
                item.Column = item.Column.Trim();
                item.Type = item.Type.Trim();
                item.Note = item.Note.Trim();
                if (!string.IsNullOrEmpty(item.Property) && !string.IsNullOrEmpty(item.Column))
                {
                    if (mapping.Length > 0)
                        mapping.Append(';');
                    mapping.Append(item.Property);
                    // A type slot is written whenever a note follows, even when the type is empty,
                    // so the note stays in third place. Property a with no type and note x gives
                    // a::x=col, while type int with no note gives a:int=col.
                    if (!string.IsNullOrEmpty(item.Type) || !string.IsNullOrEmpty(item.Note))
                    {
                        mapping.Append(':');
                        mapping.Append(item.Type);
                    }
                    if (!string.IsNullOrEmpty(item.Note))
                    {
                        mapping.Append(':');
                        mapping.Append(item.Note);
                    }
                    mapping.Append('=');
                    mapping.Append(item.Column);
                }
            }
            // The text is cut to its first 20000 characters, without regard to where entries begin
            // or end.
            if (mapping.Length > 20000)
                mapping.Length = 20000;
            return mapping.ToString();
        }

        /// <summary>
        /// The dialog's requests are closed before DialogResult is set, because setting it closes
        /// the window.
        /// </summary>
        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MetaRequest.CloseByOwner(this);
            DialogResult = false;
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MetaRequest.CloseByOwner(this);
            DialogResult = true;
        }

        /// <summary>
        /// Apply is offered only while MetaRequest counts no request owned by this dialog.
        /// </summary>
        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MetaRequest.CountByOwner(this) == 0;
        }

        private void FillExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Starts reading the request; its ExecuteCompleted handler, SelectCompleted, deals
            // with the outcome.
            Select.BeginExecuteReader(DbBehavior.Empty | DbBehavior.Unlock, true, false, 0, -2, 0, 0, null, null);
        }

        private void FillCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _canFill && MetaRequest.CountByOwner(this) == 0;
        }

        /// <summary>
        /// Appends a blank row and selects it for editing; if the row is left blank, GetMapping
        /// drops it.
        /// </summary>
        private void AddExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (ListMap != null)
            {
                _mapping.Add(new MapItem(string.Empty, string.Empty, string.Empty, string.Empty));
                ListMap.SelectedIndex = _mapping.Count - 1;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void AddCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ListMap != null && MetaRequest.CountByOwner(this) == 0;
        }

        private void RemoveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (ListMap != null && ListMap.SelectedItem != null)
            {
                int index = ListMap.SelectedIndex;
                _mapping.RemoveAt(ListMap.SelectedIndex);
                // The same index stays selected if a row still sits there, otherwise the one
                // before it. Removing index 2 of 3 rows selects 1, and removing the only row
                // leaves -1, meaning no selection.
                ListMap.SelectedIndex = index < _mapping.Count ? index : index - 1;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void RemoveCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ListMap != null && ListMap.SelectedItem != null && MetaRequest.CountByOwner(this) == 0;
        }

        private void UpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Moves the selected row one place up; the row at index 0 cannot move.
            if (ListMap != null && ListMap.SelectedIndex > 0)
            {
                _mapping.Move(ListMap.SelectedIndex, ListMap.SelectedIndex - 1);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void UpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ListMap != null && ListMap.SelectedItem != null && ListMap.SelectedIndex > 0 && MetaRequest.CountByOwner(this) == 0;
        }

        private void DownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Moves the selected row one place down; the last row cannot move.
            if (ListMap != null && ListMap.SelectedIndex < _mapping.Count - 1)
            {
                _mapping.Move(ListMap.SelectedIndex, ListMap.SelectedIndex + 1);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void DownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ListMap != null && ListMap.SelectedItem != null && ListMap.SelectedIndex < _mapping.Count - 1 && MetaRequest.CountByOwner(this) == 0;
        }
    } // class MappingDialog
} // namespace Explorer
