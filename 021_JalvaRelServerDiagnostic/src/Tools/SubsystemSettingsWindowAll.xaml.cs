/*
 * Loads every stand-alone subsystem binding for each device of all objects and shows them as tabs,
 * one per subsystem group, with one row per device and one column per setting. Init runs
 * asynchronously: it fetches the objects and all stand-alone settings once, then each device's
 * bindings. It matches each binding to a subsystem by external id and collects the stored settings
 * for that binding, device and object. Sync then turns _groups into tabs. Each
 * SubsytemSettingGroup.GetRows builds rows whose cells pair the subsystem's default SettingsItem
 * with an editable copy that carries any stored override. On Done, changed cells are either saved
 * as overrides or have their stored key deleted, depending on whether they differ from the
 * default. Handlers skip groups whose Rows is still null.
 */
using Jalvarel.Expert.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Интерфейс для изменения параметтров подсистемы
    /// </summary>
    public partial class SubsystemSettingsWindowAll
    {
        /// <summary>
        /// Подсистемы
        /// </summary>
        private readonly SubsystemCollection _subsystemCollection;
        /// <summary>
        /// Вкладки
        /// </summary>
        private List<SubsytemSettingGroup> _groups = new List<SubsytemSettingGroup>();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="subsystemCollection">Подсистемы</param>
        public SubsystemSettingsWindowAll(SubsystemCollection subsystemCollection)
        {
            // Init reads this field, so it has to be set before Init runs.
            _subsystemCollection = subsystemCollection;
            InitializeComponent();
            // Init is async void, so the constructor returns while loading is still in progress;
            // its errors are caught inside Init.
            Init();
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        private async void Init()
        {
            try
            {
                // The busy indicator stays on for the whole load and is switched off in finally,
                // whether or not loading succeeds.
                indicator.IsBusy = true;

                var objects = await SubsystemBindingWindow.GetAllObjects(_subsystemCollection);

                var groups = new List<SubsytemSettingGroup>();

                // All stored settings are fetched once on a worker thread and then filtered in
                // memory for each binding.
                var allsSttings = await Task.Run(() => SqlCommands.GetStandAloneSettings());

                // Devices of all objects are flattened. Each device's bindings are queried one
                // after another on the thread pool, keyed by its unique number and owner id.
                foreach (var d in objects.SelectMany(o => o.EnumerateDevices()))
                {
                    foreach (var s in await Task.Run(() => SqlCommands.GetStandAlones(d.DeviceUniqueNumber, d.Owner.Id)))
                    {
                        // A binding whose ExternalRuleId matches no subsystem's ExternalId is
                        // dropped.
                        var sub = _subsystemCollection.Subsystems.FirstOrDefault(i => i.ExternalId == s.ExternalRuleId);
                        if (sub != null)
                        {
                            // Groups are keyed by the subsystem's Group string and created on
                            // first sight, so tabs follow the order in which groups first appear.
                            var group = groups.FirstOrDefault(g => g.Group == sub.Group);
                            if (group == null)
                            {
                                group = new SubsytemSettingGroup() { Group = sub.Group };
                                groups.Add(group);
                            }

                            var info = new StandAloneBindingInfo() { Binding = s, Device = d, Subsystem = sub };
                            // A stored setting belongs to this binding only when all three match:
                            // the stand-alone id, the device key and the object id.
                            info.Settings.AddRange(allsSttings.Where(i => i.IdStandAlone == s.Id && i.DeviceKey == d.DeviceUniqueNumber && i.ObjectId == d.Owner.Id));
                            group.Items.Add(info);
                        }
                    }
                }

                // Groups are built in a local list first, so an exception part-way through leaves
                // the previous _groups unchanged.
                _groups.Clear();
                _groups.AddRange(groups);
                Sync();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                indicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Синхронизация
        /// </summary>
        private void Sync()
        {
            try
            {
                // All tabs are rebuilt from scratch on every call.
                tabControl.Items.Clear();

                foreach (var g in _groups)
                {
                    var tab = new TabItem() { Header = g.Group };
                    // Each tab hosts a table that receives the group and the subsystem collection.
                    tab.Content = new SubsystemSettingsTable()
                    {
                        BindingInfo = g,
                        SubsystemCollection = _subsystemCollection
                    };

                    tabControl.Items.Add(tab);
                }

                tabControl.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        }

        private void b_done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // allItems collects overrides to upsert. moveKeys collects pairs of binding id and
                // setting key whose stored override should be deleted.
                var allItems = new List<StandAloneSetting>();
                var moveKeys = new List<KeyValuePair<long, string>>();

                foreach (var group in _groups.Where(g => g.Rows != null))
                {
                    foreach (var row in group.Rows)
                    {
                        // Only edited cells are considered. Name cells have no Owner, so they are
                        // excluded.
                        foreach (var cell in row.Cells.Where(c => c.IsChanged && c.Owner != null))
                        {
                            // Val strings decide the action. With default "5", a cell edited to
                            // "7" is saved. A cell set back to "5" is queued for deletion only if
                            // its row had any stored override; otherwise nothing is written.
                            if (cell.Default.Val != cell.Current.Val)
                            {
                                allItems.Add(new StandAloneSetting()
                                {
                                    IdStandAlone = cell.Owner.Binding.Id,
                                    DataType = (int)cell.Current.Type,
                                    Value = cell.Current.Val,
                                    Key = cell.Current.Key
                                });
                            }
                            else if (row.IsNotDefault)
                            {
                                moveKeys.Add(new KeyValuePair<long, string>(cell.Owner.Binding.Id, cell.Current.Key));
                            }
                        }
                    }
                }

                // Distinct compares KeyValuePair fields by value, so a pair queued more than once
                // is deleted only once.
                foreach (var item in moveKeys.Distinct())
                {
                    SqlCommands.DeleteStandAloneSettings(item.Key, item.Value);
                }

                // The batch save is skipped when no cell differs from its default.
                if (allItems.Count > 0)
                {
                    SqlCommands.SetStandAloneSettings(allItems);
                }

                // The window closes only after the deletes and the save both complete; an
                // exception keeps it open and shows the message.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void useDefaults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    // Resetting goes through the Value setter, which marks each cell changed.
                    // Nothing is written until Done. Name cells have no Default and are skipped.
                    foreach (var cell in _groups.Where(g => g.Rows != null).SelectMany(g => g.Rows).SelectMany(r => r.Cells))
                    {
                        if (cell.Default != null)
                        {
                            cell.Value = cell.Default.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    /// <summary>
    /// Группа для одного вкладки
    /// </summary>
    public class SubsytemSettingGroup
    {
        /// <summary>
        /// Группа/вкладка
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Элементы
        /// </summary>
        public List<StandAloneBindingInfo> Items { get; } = new List<StandAloneBindingInfo>();

        /// <summary>
        /// Получить данные для Grid
        /// </summary>
        /// <returns></returns>
        public List<SubsystemSettingsRow> GetRows(out Dictionary<int, string> titles)
        {
            // Builds one row per device. Its first cell holds the device name with Id
            // int.MaxValue, followed by one cell per setting. titles maps each column id to its
            // header text.
            titles = new Dictionary<int, string>();
            var rows = new List<SubsystemSettingsRow>();

            // dic gives each "subsystem key/setting key" one column id, shared across devices. id
            // is incremented before use, so columns start at 1. For example, A/x, A/y and B/x get
            // 1, 2 and 3, and a later device's A/x reuses 1.
            var dic = new Dictionary<string, int>();
            int id = 0;

            foreach (var byDevice in Items.GroupBy(i => i.Device))
            {
                // Every entry in a device group has the same device, so the first entry supplies
                // the object and device names.
                var first = byDevice.First();
                var row = new SubsystemSettingsRow();
                row.Cells.Items.Add(new SubsystemSettingsCell(this, null)
                {
                    IsName = true,
                    Name = first.Device.Owner.Name + "/" + first.Device.Name,
                    Id = int.MaxValue
                });

                foreach (var info in byDevice)
                {
                    foreach (var d in info.Subsystem.Settings.Items)
                    {
                        var key = info.Subsystem.Key + "/" + d.Key;

                        if (!dic.TryGetValue(key, out int i))
                        {
                            // A setting whose Name parses to an empty title gets no column and no
                            // cell. Because nothing is stored in dic for it, the check runs again
                            // for every device.
                            string title = info.Subsystem.Expressions.ParseGet(d.Name);
                            if (string.IsNullOrEmpty(title))
                            {
                                continue;
                            }

                            id++;

                            i = id;
                            dic.Add(key, i);
                            titles.Add(i, title);
                        }

                        // Current is a separate copy, so edits in the grid never touch the
                        // subsystem's own item d, which serves as the default.
                        var current = new SettingsItem()
                        {
                            Key = d.Key,
                            Name = d.Name,
                            Title = d.Title,
                            DefaultValue = d.DefaultValue,
                            Val = d.Val,
                            IsEnabled = d.IsEnabled,
                            IsOverriden = d.IsOverriden,
                            Mode = d.Mode,
                            Type = d.Type
                        };

                        // A stored override with the same key replaces the copied value and marks
                        // the whole row as having custom values.
                        var custom = info.Settings.FirstOrDefault(j => j.Key == d.Key);
                        if (custom != null)
                        {
                            current.Val = custom.Value;
                            row.IsNotDefault = true;
                        }

                        var cell = new SubsystemSettingsCell(this, info)
                        {
                            Id = i,
                            Default = d,
                            Current = current
                        };

                        // Cells start unchanged; only the Value setter sets IsChanged to true.
                        cell.IsChanged = false;
                        row.Cells.Items.Add(cell);
                    }
                }

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Строки
        /// </summary>
        public List<SubsystemSettingsRow> Rows { get; set; }
    }

    /// <summary>
    /// Ряд
    /// </summary>
    public class SubsystemSettingsRow
    {
        /// <summary>
        /// Ячейки
        /// </summary>
        public SubsystemSettingsCellList Cells { get; } = new SubsystemSettingsCellList();
        /// <summary>
        /// Хоть что-то кастомное
        /// </summary>
        public bool IsNotDefault { get; set; }
    }

    /// <summary>
    /// Список ячеек
    /// </summary>
    public class SubsystemSettingsCellList : IEnumerable<SubsystemSettingsCell>
    {
        /// <summary>
        /// Список для ItemSource в Grid
        /// </summary>
        public List<SubsystemSettingsCell> Items { get; } = new List<SubsystemSettingsCell>();

        public IEnumerator<SubsystemSettingsCell> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        /// <summary>
        /// Looks up a cell by column Id and returns null when the row has no cell for that column;
        /// the name cell is found with int.MaxValue.
        /// </summary>
        public SubsystemSettingsCell this[int parameterId]
        {
            get
            {
                return Items.FirstOrDefault(c => c.Id == parameterId);
            }
        }
    }

    /// <summary>
    /// Ячейка
    /// </summary>
    public class SubsystemSettingsCell : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Меню для настроек на уровне объекта
        /// </summary>
        private System.Windows.Controls.ContextMenu _menu;
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="group">Группа</param>
        /// <param name="owner">Собственник</param>
        public SubsystemSettingsCell(SubsytemSettingGroup group, StandAloneBindingInfo owner)
        {
            Group = group;
            Owner = owner;
        }

        /// <summary>
        /// Группа
        /// </summary>
        public SubsytemSettingGroup Group { get; }
        /// <summary>
        /// Таоой подсистемы-привязки
        /// </summary>
        public StandAloneBindingInfo Owner { get; }

        /// <summary>
        /// Устройство
        /// </summary>
        public SubDevice Device { get; set; }
        /// <summary>
        /// Умолчания
        /// </summary>
        public SettingsItem Default { get; set; }
        /// <summary>
        /// Текущее значение
        /// </summary>
        public SettingsItem Current { get; set; }

        /// <summary>
        ///Является ли это названием устройства
        /// </summary>
        public bool IsName { get; set; }
        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Значение
        /// </summary>
        public object Value
        {
            get
            {
                // Returns null for cells without Current, such as the name cell.
                return Current?.Value;
            }

            set
            {
                // Even without Current, setting Value raises notifications and marks the cell as
                // changed.
                if (Current != null)
                {
                    Current.Value = value;
                }

                OnPropertyChanged("Value");
                // Color is notified as well, because it is derived from Current.Val.
                OnPropertyChanged("Color");
                IsChanged = true;
            }
        }

        /// <summary>
        /// Изменялся ли параметр
        /// </summary>
        public bool IsChanged { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Hint
        {
            get
            {
                // Uses the Default resource as the label in front of the default value.
                return string.Format("{0}: {1}", Properties.Resources.Default, Default.Value);
            }
        }

        /// <summary>
        /// Цвет
        /// </summary>
        public System.Windows.Media.Brush Color
        {
            get
            {
                // Red whenever the current Val string differs from the default one. If both are
                // null, the cell stays black.
                if (Current?.Val != Default?.Val)
                {
                    return System.Windows.Media.Brushes.Red;
                }

                return System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Меню для настроек на уровне объекта
        /// </summary>
        public ContextMenu Menu
        {
            get
            {
                // The menu is built once per cell on first access and reused after that.
                if (_menu == null)
                {
                    _menu = new ContextMenu();

                    var specific = new MenuItem() { Header = Properties.Resources.SetForAllCol };
                    specific.Click += Item_Click;
                    _menu.Items.Add(specific);

                    _menu.Items.Add(new Separator());

                    var def = new MenuItem() { Header = Properties.Resources.Default };
                    def.Click += Def_Click;
                    _menu.Items.Add(def);
                }

                return _menu;
            }
        }

        private void Def_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Going through the Value setter marks the cell changed and refreshes its display.
                // Any exception is ignored.
                Value = Default.Value;
            }
            catch
            { }
        }

        private void Item_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies this cell's value to every other cell in the group with the same setting
                // key and subsystem key, which is the same column on the other device rows. Cells
                // without a Default are skipped, and any exception is ignored.
                foreach (var cell in Group.Rows.SelectMany(r => r.Cells).Where(c => c.Default != null && c.Default.Key == Default.Key && c.Owner.Subsystem.Key == this.Owner.Subsystem.Key))
                {
                    if (cell != this)
                    {
                        cell.Value = Value;
                    }
                }
            }
            catch
            { }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Lets the grid refresh the named property of this cell.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
