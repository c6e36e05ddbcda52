using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using eddyCalibration.EvneRex.Interface;
namespace eddySetup
{
    /// <summary>
    /// Interface logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page
    {
        bool _buttonsSetUp = false;
        EvneRexAPI EvneRexAPI;
        List<Setting> Settings;
        List<Setting> updatedSettings;
        List<Setting> InitialSettings;
        Setting lastEdited;
        int lastEditedIndex;

        DispatcherTimer timer;

        bool debug = false;

        private Storyboard loadingAnimation;
        private Grid loadingCircleGrid;

        /// <summary>
        /// The constructor of the Setting page.
        /// </summary>
        public SettingsPage(EvneRexAPI evnerexAPI)
        {
            InitializeComponent();

            this.EvneRexAPI = evnerexAPI;
            // Resetting first makes the page start from the stored device settings, so any unsent
            // edits from an earlier visit are dropped before the list is read.
            EvneRexAPI.ResetSettings();
            // Settings is the source list; SettingsObservable holds the rows shown in the grid,
            // where an array setting can take several rows.
            Settings = EvneRexAPI.GetSettings();
            // InitialSettings is the baseline for the yellow highlight: a row whose value differs
            // from it is shown as edited.
            InitialSettings = evnerexAPI.GetInitialSettingList();
            this.loadingAnimation = (Storyboard)Resources["LoadingAnimation"];

            loadingCanvas.Visibility = Visibility.Hidden;

            SetUpSettingsListView();

            // Any binding on Command is cleared first, so the buttons use only this page's
            // UpdateCommand and RevertCommand as the source.
            BindingOperations.ClearBinding(this.UpdateButton, Button.CommandProperty);
            Binding updateBinding = new Binding("UpdateCommand") { Source = this };
            UpdateButton.SetBinding(Button.CommandProperty, updateBinding);
            BindingOperations.ClearBinding(this.RevertButton, Button.CommandProperty);
            Binding revertBinding = new Binding("RevertCommand") { Source = this };
            RevertButton.SetBinding(Button.CommandProperty, revertBinding);

            timer = new DispatcherTimer();
            // After an update, the checkmark or cross is hidden after this interval of five
            // seconds.
            timer.Interval = TimeSpan.FromSeconds(5);

            Loaded += Page_Loaded;
        }


        /// <summary>
        /// Changes the dataGrid size with the Size change of the window.
        /// </summary>
        protected void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var newHeight = e.NewSize.Height;

            // The grid takes at most 90% of the new height, so a 1000 px window gives a 900 px
            // grid and leaves room for the button row.
            SettingsListDataGrid.MaxHeight = newHeight * 0.9;
        }

        /// <summary>
        /// on the page loading finishing, it gets the window's height and sets the size of the DataGrid accordingly.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Get the parent window
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                // Get the actual height of the window
                var windowHeight = parentWindow.ActualHeight;
                // The same 90% rule is applied once at load, because SizeChanged only fires on
                // later resizes.
                SettingsListDataGrid.MaxHeight = windowHeight * 0.9;
            }
            //Remove the disabled boxes from the column
            DataGridLength dataGridLength = new DataGridLength(SettingsListDataGrid.Columns[1].Width.Value + 122);
            SettingsListDataGrid.Columns[1].Width = dataGridLength;

            // The resize handler is attached only after the first sizing, so both paths use the
            // same 90% rule.
            this.SizeChanged += new SizeChangedEventHandler(OnWindowSizeChanged);
        }

        /// <summary>
        /// Creates the DataGrid with all the setting names and values.
        /// </summary>
        private void SetUpSettingsListView()
        {
            UpdateSettingsObservable();
            // The grid binds to the collection instance itself, so the later Clear and refill in
            // UpdateSettingsObservable refresh the rows without rebinding.
            SettingsListDataGrid.ItemsSource = SettingsObservable;
            // The page sets the list up again after each update or revert, so the handler is
            // removed before it is added, to run once per change.
            SettingsListDataGrid.SelectionChanged -= ComboBox_SelectionChanged;
            SettingsListDataGrid.SelectionChanged += ComboBox_SelectionChanged;
            foreach (var item in SettingsListDataGrid.Columns)
            {
                item.CellStyle = (Style)FindResource("SettingsListDataGridCell");
            }

            foreach (var item in Settings)
            {
                // For a grouped setting, subtracting its position within the group gives the row
                // of the group's first element. That is the row the highlight goes on, matching
                // updateSettings.
                int index = Settings.IndexOf(item);
                if (item.key != "")
                {
                    index -= item.index;
                }
                // Only settings whose value differs from the baseline are colored. Rows whose
                // container is not generated yet stay uncolored, because ColorText skips them.
                if (item.value != InitialSettings[index].value)
                {
                    //Color the text yellow
                    ColorText(index, item.IsDropdown);
                }
            }
        }

        /// <summary>
        /// Update the Settings in the DataGrid
        /// </summary>
        private void UpdateSettingsObservable()
        {
            SettingsObservable.Clear();

            foreach (Setting item in Settings)
            {
                // Hidden settings are listed only while debug is true; all other settings are
                // always listed.
                if (!item.tags.Contains(SettingTag.Hidden) || debug)
                {
                    // A non-dropdown double array is split into one row per element. Each row has
                    // the array name as its key and the element position as its index, so an array
                    // of 3 gives rows with index 0, 1 and 2.
                    if (item.type == typeof(double[]) && !item.IsDropdown)
                    {
                        for (int i = 0; i < item.values.Length; i++)
                        {
                            Setting elem = new Setting(item.name, item.values[i], item.tags, typeof(double), item.name, i, false);
                            SettingsObservable.Add(elem);
                        }
                    }
                    else if (item.type == typeof(string[]) && !item.IsDropdown)
                    {
                        // String arrays are split the same way, one string row per element.
                        for (int i = 0; i < item.stringValues.Length; i++)
                        {
                            Setting elem = new Setting(item.name, item.stringValues[i], item.tags, typeof(string), item.name, i, false);
                            SettingsObservable.Add(elem);
                        }
                    }
                    else
                    {
                        // Dropdown arrays and scalar settings stay as a single row.
                        SettingsObservable.Add(item);
                    }
                }
                else if (debug)
                {
                    // This branch only runs for Hidden settings in debug mode, and only double
                    // arrays are split here.
                    if (item.type == typeof(double[]))
                    {
                        for (int i = 0; i < item.values.Length; i++)
                        {
                            Setting elem = new Setting(item.name, item.values[i], item.tags, typeof(double), item.name, i, false);
                            SettingsObservable.Add(elem);
                        }
                    }
                    else
                    {
                        SettingsObservable.Add(item);
                    }
                }

            }
        }

        /// <summary>
        /// checks if the edit on the dataGrid is valid. If valid, the new value is saved with the corresponding setting. If the Datagrid input is invalid, it is discarded.
        /// </summary>
        private void settingsDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Trace.WriteLine("Edit ending event");

            // Only committed edits are handled; cancelled edits leave the setting unchanged.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.EditingElement is ContentPresenter tb)
                {
                    Setting? s = (Setting)tb.Content;

                    var item = e.Row.Item as Setting;

                    string initialValue = item?.value.ToString();


                    // The edited row and its position are remembered until updateSettings clears
                    // them again.
                    lastEditedIndex = e.Row.GetIndex();
                    lastEdited = item;


                    // The editing template holds a single TextBox, so the first visual child is
                    // expected to be it.
                    var child = VisualTreeHelper.GetChild(tb, 0);
                    if (child is TextBox tb2)
                    {

                        Trace.WriteLine(tb2.Text);
                        // A comma is accepted as the decimal separator and turned into a dot
                        // before checking, so "1,5" is checked and stored as "1.5".
                        if (VerifyInputType(item, tb2.Text.Replace(',', '.')))
                        {
                            if (s.value != tb2.Text)
                            {
                                // The stored value always uses the dot form, which keeps it
                                // readable by the invariant-culture parsing in updateSettings and
                                // serializeToDict.
                                s.value = tb2.Text.Replace(',', '.');

                                updateSettings(s, e.Row.GetIndex());
                                tb2.Text = tb2.Text.Replace(',', '.');
                            }
                        }
                        else
                        {
                            // On invalid input the text and the cell content go back to the value
                            // held before the edit.
                            tb2.Text = s.value;
                            tb.Content = initialValue;
                        }
                    }
                    else
                    {
                        Trace.WriteLine(child);
                    }
                    
                    return;
                }
            }
        }

        /// <summary>
        /// Booleans must parse with bool.TryParse, strings must be printable ASCII, and every other
        /// type must parse as a double.
        /// </summary>
        bool VerifyInputType(Setting s, string Value)
        {
            if (s.type == typeof(bool))
            {
                return bool.TryParse(Value, out _);
            }
            else if (s.type == typeof(string))
            {
                foreach (char val in Value)
                {
                    // Allowed characters run from space (32) to tilde (126). Anything outside that
                    // range, including non-ASCII letters, rejects the whole string.
                    if (val < ' ' || val > '~') //forbidden ASCII symbols start at "space" and end at "~"
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return double.TryParse(Value, System.Globalization.CultureInfo.InvariantCulture, out _);
            }
        }

        #region dropdown
        private void updateSettings(Setting update, int index)
        {
            Trace.WriteLine("Updating Setting " + update + " at index " + index + "which has value " + update.value);
            //Color the settings yellow, meaning it has been edited
            //if the setting belongs to a grouped setting, the coloring starts at the first value of the group
            if (update.key != "")
            {
                ColorText(index - update.index, update.IsDropdown);
            }
            else
            {
                ColorText(index, update.IsDropdown);
            }

            //used for loading datafrom the file to show the correct data in the textboxes
            if (update.type == typeof(bool))
            {
                // SelectedItem mirrors a boolean value so the bound control shows the matching
                // state.
                update.SelectedItem = bool.Parse(update.value);
            }

            SettingsObservable[index] = update;
            // updatedSettings refers to the same list as Settings, so the writes below change
            // Settings as well.
            updatedSettings = Settings;
            //find the name of the setting, lookup the value in the Observable and set that as the new value
            //converts to double and sends - grouped setting depend on Key
            for (var i = 0; i < SettingsObservable.Count; i++)
            {
                int settingsIndex = -1;
                // Rows of split arrays are found in Settings by their name, other rows by their
                // key. findIndex returns 0 when nothing matches.
                if (SettingsObservable[i].name != "")
                {
                    settingsIndex = findIndex(SettingsObservable[i].name);
                }
                else
                {
                    settingsIndex = findIndex(SettingsObservable[i].key);
                }

                if (SettingsObservable[i].tags.Contains(SettingTag.Dropdown))
                {
                    Setting elem = SettingsObservable[i];
                    // The chosen value is swapped into slot 0 of DropdownArray. For example, with
                    // [1, 2, 5] and a value of "5", lowIndex is 2 and the array becomes [5, 2, 1].
                    // All entries are then copied into values in that order, so the selection is
                    // sent as the first value.
                    int lowIndex = Array.IndexOf(elem.DropdownArray.Select(elem => elem?.ToString() ?? "").ToArray(), elem.value);
                    elem.SelectedItem = elem.DropdownArray[lowIndex];
                    //instead of rebuilding our array, we switch the selected one (the one we need to update) with the first one - after updating, the setting is synced
                    elem.DropdownArray[lowIndex] = elem.DropdownArray[0];
                    elem.DropdownArray[0] = double.Parse(elem.value);
                    for (int j = 0; j < elem.DropdownArray.Length; j++)
                    {
                        elem.values[j] = double.Parse(elem.DropdownArray[j]?.ToString() ?? "");
                    }

                    updatedSettings[settingsIndex] = elem;

                }
                else if (SettingsObservable[i].key == "")
                {
                    updatedSettings[settingsIndex] = SettingsObservable[i];
                    // Boolean values are sent as numbers: "True" becomes 1 and "False" becomes 0,
                    // both in values[0].
                    if (SettingsObservable[i].value == "True" || SettingsObservable[i].value == "False")
                    {
                        updatedSettings[settingsIndex].values[0] = (SettingsObservable[i].value == "True") ? 1 : 0;
                    }
                    else if (SettingsObservable[i].type == typeof(string[]))
                    {
                        updatedSettings[settingsIndex].stringValues[0] = SettingsObservable[i].value;
                    }
                    else if (SettingsObservable[i].type == typeof(string))
                    {
                        updatedSettings[settingsIndex].value = SettingsObservable[i].value;
                    }
                    else
                    {
                        updatedSettings[settingsIndex].values[0] = double.Parse(SettingsObservable[i].value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    //1. If the type is string we append it the the string value list, other wise to the double list
                    //2. if the next item has either no key or if the next key is different from the current we add it else goto 1
                    //3. we setup the new setting and write it in the updated list of settings
                    string currentKey = SettingsObservable[i].key;
                    bool parsingError = true;
                    List<string> stringValues = new List<string>();
                    List<double> doubleValues = new List<double>();
                    // Consecutive rows sharing currentKey are gathered into one array setting. i
                    // advances with each row, and the final i-- leaves it on the group's last row,
                    // so the outer loop's i++ moves on to the next group.
                    for (int j = i; j < SettingsObservable.Count; j++)
                    {
                        if (SettingsObservable[j].type == typeof(string))
                        {
                            // Rows are read through i rather than j; both advance together here,
                            // so they point at the same row.
                            stringValues.Add(SettingsObservable[i].value);
                            i++;
                            
                            // The group ends at the end of the list, at a row without a key, or at
                            // a row with a different key.
                            if(i >= SettingsObservable.Count || SettingsObservable[i].key == "" || SettingsObservable[i].key != currentKey)
                            {
                                i--;
                                Setting groupedSetting;

                                if (!SettingsObservable[i].IsDropdown)
                                {
                                    groupedSetting = new Setting(currentKey, stringValues.ToArray(), SettingsObservable[i].tags, typeof(string[]));
                                }
                                else
                                {
                                    // A dropdown group keeps its DropdownArray in the rebuilt
                                    // setting.
                                    groupedSetting = new Setting(currentKey, stringValues.ToArray(), SettingsObservable[i].tags, typeof(string[]), "", -1, true, SettingsObservable[i].DropdownArray);
                                }
                                updatedSettings[settingsIndex] = groupedSetting;                                
                                parsingError= false;
                                break;

                            }
                        }
                        else if (SettingsObservable[j].type == typeof(double))
                        {
                            doubleValues.Add(double.Parse(SettingsObservable[i].value, System.Globalization.CultureInfo.InvariantCulture));
                            i++;

                            if (i >= SettingsObservable.Count || SettingsObservable[i].key == "" || SettingsObservable[i].key != currentKey)
                            {
                                i--;
                                Setting groupedSetting;

                                if (!SettingsObservable[i].IsDropdown)
                                {
                                    groupedSetting = new Setting(currentKey, doubleValues.ToArray(), SettingsObservable[i].tags, typeof(double[]));
                                }
                                else
                                {
                                    groupedSetting = new Setting(currentKey, doubleValues.ToArray(), SettingsObservable[i].tags, typeof(double[]), "", -1, true, SettingsObservable[i].DropdownArray);
                                }
                                

                                updatedSettings[settingsIndex] = groupedSetting;
                                parsingError = false;
                                break;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Wrong data type on array");
                        }
                    }
                    if (parsingError)
                    {
                        Trace.WriteLine("Parsing error when trying to build array with name: " + SettingsObservable[i].name);
                    }
                }
            }

            //Enables the UpdateButton and the Revert button after an edit was made.
            UpdateButton.IsEnabled = true;
            RevertButton.IsEnabled = true;


            //Erease the field saying the last setting that was edited
            lastEdited = null;
            lastEditedIndex = -1;
        }
        #endregion
        /// <summary>
        /// Looks for the index of a setting with the matching name. serves as a middleman between ObservableCollection and Settings
        /// </summary>
        /// <returns>The index of the selected setting in the Settings Collection.</returns>
        int findIndex(string name)
        {
            for (int i = 0; i < Settings.Count(); i++)
            {
                if (Settings[i].name == name)
                {
                    return i;
                }
            }
            // When no name matches, index 0 is returned instead of a not-found marker.
            return 0;
        }

        #region ComboBox Functions
        /// <summary>
        /// Manages the comboBox cell of the dataGrid, checking if a value has been changed and updating the representation of that option in the dataGrid
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			//Changes on the combo box are not represented on the DataGrid due to it seeing those cells as readOnly
			//In order to save a new combo box value it has to be retrieved here and then a new cell with the same name needs to be written
			var dataGrid = (DataGrid)sender;
            // Only rows that are Setting objects are handled here, because SelectionChanged from
            // the grid and its combo boxes both end up in this handler.
            if (dataGrid.CurrentCell.Item.GetType() == typeof(Setting))
			{
				try
				{
                    Setting? item = (Setting)dataGrid.CurrentCell.Item; 
                    // A real value change carries both an old and a new item; the initial
                    // selection alone is ignored.
                    if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
					{
						object? a = e.RemovedItems[0];
						object? b = e.AddedItems[0];
						//We only care if the boxes have been updated
						if (a != b)
						{
							// The new choice is applied only when the row still holds the old
							// value, which keeps a stale event from overwriting another row.
							if (item.value == (a?.ToString() ?? ""))
							{
								item.value = b.ToString();

								int index = -1;
								// The last row with a matching name wins; index stays -1 when no
								// row matches.
								for(int i = 0; i < SettingsObservable.Count(); i++)
								{
									if(SettingsObservable[i].name == item.name)
									{
										index = i;
									}
								}
								updateSettings(item, index);
								return;
                            }
						}
						Trace.WriteLine("Values were not coherent");
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.StackTrace);
				}
			}
        }
        #endregion

        #region text highlighting
        /// <summary>
        /// Colors the text in the CellStyle "YellowTextCellStyle" after a recent edit.
        /// </summary>
        /// <param name="index">The index of the cell that needs modification</param>
        public void ColorText(int index, bool isDropdown, string color = "")
        {
            // ContainerFromIndex returns null for rows that have no container, such as virtualized
            // rows off screen. Those rows are left uncolored.
            DataGridRow row = (DataGridRow)SettingsListDataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row != null)
            {
                // Only the name column is styled, so the highlight shows on the setting name.
                var cell = (DataGridCell)SettingsListDataGrid.Columns[0].GetCellContent(row).Parent;
                cell.Style = (Style)FindResource("YellowTextCellStyle");
            }
        }

        /// <summary>
        /// resets the style of the cells that has been edited without pressing the Update or Revert button.
        /// </summary>
        void Recolor()
        {
            // All generated rows go back to the normal style; rows without a container are
            // skipped.
            for (int i = 0; i < SettingsObservable.Count; i++)
            {
                DataGridRow row = (DataGridRow)SettingsListDataGrid.ItemContainerGenerator.ContainerFromIndex(i);
                if (row != null)
                {
                    var cell = (DataGridCell)SettingsListDataGrid.Columns[0].GetCellContent(row).Parent;
                    cell.Style = (Style)FindResource("NormalTextCellStyle");


                }
            }
            
        }

        #endregion

        #region JSON builder

        /// <summary>
        /// Creates a result dictionary based on the settings in the given ObservableCollection of Setting.
        /// </summary>
        public void serializeToDict()
        {
            Dictionary<string, object> resultDict = new Dictionary<string, object>();

            bool arrayDetected = false;
            string key = "";
            JsonArray jArray = new JsonArray();
            
            foreach(Setting item in SettingsObservable)
            {
                //Dealing with the start of an array
                if(item.key != "" && item.name != "" && !arrayDetected)
                {
                    jArray = new JsonArray();
                    key = item.key;
                    arrayDetected = true;
                    var val = double.Parse(item.value, System.Globalization.CultureInfo.InvariantCulture);
                    jArray.Add(val);
                }
                //Dealing with the end of an array
                else if(item.key != "" && item.name != "" && arrayDetected)
                {
                    resultDict[key] = jArray;
                    key = item.key;
                    // resultDict keeps a reference to the array just stored, so the next array
                    // starts in a new one.
                    jArray = new JsonArray();
                    var val = double.Parse(item.value, System.Globalization.CultureInfo.InvariantCulture);
                    jArray.Add(val);
                }
                //Dealing with the end of an array
                else if(item.key == "" & arrayDetected)
                {
                    resultDict[key] = jArray;
                    arrayDetected = false;
                    if (double.TryParse(item.value, System.Globalization.CultureInfo.InvariantCulture, out var val))
                    {
                        resultDict[item.name] = val;
                    }
                    else
                    {
                        JsonNode boolean = JsonValue.Create(bool.Parse(item.value));
                        resultDict[item.name] = boolean;
                    }
                }
                else if(item.key != "" & arrayDetected)
                {
                    //inside of an array
                    var val = double.Parse(item.value, System.Globalization.CultureInfo.InvariantCulture);
                    jArray.Add(val);
                }
                else if(item.key == "")
                {
                    //not an array. After conversion to number we check if we can parse it as a float, if not then it is a bool;
                    if (double.TryParse(item.value, System.Globalization.CultureInfo.InvariantCulture, out var val))
                    {
                        resultDict[item.name] = val;
                    }
                    else
                    {
                        JsonNode boolean = JsonValue.Create(bool.Parse(item.value));
                        resultDict[item.name] = boolean;
                    }
                }
            }
            // An array that runs to the end of the list is stored as well.
            if (arrayDetected)
            {
                resultDict[key] = jArray;
            }
        }

        #endregion

        #region button actions

        /// <summary>
        /// Gets called on update, hands the settings to the API which sends them to the device, and shows the result.
        /// </summary>
        public async void CommitUpdate()
        {
            Trace.WriteLine("Comitting Update");

            SettingsListDataGrid.IsEnabled = false;
            RevertButton.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            SettingsListDataGrid.IsEnabled = false;
            
            // The pending settings are given to the API before sending; SendJson is then expected
            // to send these.
            EvneRexAPI.SetSettings(updatedSettings);

            Checkmark.Visibility = Visibility.Hidden;
            Cross.Visibility = Visibility.Hidden;

            timer.Stop();
            loadingCanvas.Visibility = Visibility.Visible;

            this.loadingAnimation.Begin();
            bool sent = false;
            // Sending runs on a worker thread so the spinner keeps turning. The code after the
            // await resumes on the UI thread.
            await Task.Run(() => sent = this.EvneRexAPI.SendJson());
            this.Dispatcher.Invoke(() => 
            {
                if (sent)
                {
                    Trace.WriteLine("Update commited successfull ");
                    // After a successful send, the list is reloaded from the API and the
                    // highlights are cleared, so the sent values become the new baseline.
                    Settings = EvneRexAPI.GetSettings();
                    updatedSettings = Settings;
                    SetUpSettingsListView();

                    loadingCanvas.Visibility = Visibility.Hidden;
                    loadingAnimation.Pause();
                    Recolor();
                    Checkmark.Visibility = Visibility.Visible;
                    // The Tick handler hides the icon on the next timer tick, then stops the timer
                    // and removes itself.
                    timer.Tick += DisplayCheckmark;
                    timer.Start();
                }
                else
                {
                    Trace.WriteLine("Something failed while comiiting the update");
                    loadingCanvas.Visibility = Visibility.Hidden;
                    loadingAnimation.Pause();
                    Recolor();
                    Cross.Visibility = Visibility.Visible;
                    timer.Tick += DisplayCross;
                    timer.Start();
                }
            });

            lastEdited = null;
            lastEditedIndex = -1;
            // The grid is enabled again whether the send succeeded or failed.
            SettingsListDataGrid.IsEnabled = true;
        }

        /// <summary>
        /// Resets all the edited changes and redisplays the original settings.
        /// </summary>
        public async void RevertChanges()
        {
            Trace.WriteLine("Reverting");
            RevertButton.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            SettingsListDataGrid.IsEnabled = false;
            loadingCanvas.Visibility = Visibility.Visible;

            this.loadingAnimation.Begin();
            bool reset = false;
            // The reset also runs on a worker thread. If it fails, the list is left as it is, the
            // spinner is hidden and the buttons are enabled again to retry.
            await Task.Run(() => reset = this.EvneRexAPI.ResetSettings());
            this.Dispatcher.Invoke(() =>
            {
                if (reset)
                {
                    Settings = EvneRexAPI.GetSettings();
                    updatedSettings = Settings;
                    SetUpSettingsListView();

                    loadingCanvas.Visibility = Visibility.Hidden;
                    loadingAnimation.Pause();
                    Recolor();
                }
                else
                {
                    Trace.WriteLine("Something failed while reverting");
                    loadingCanvas.Visibility = Visibility.Hidden;
                    loadingAnimation.Pause();
                    RevertButton.IsEnabled = true;
                    UpdateButton.IsEnabled = true;
                }
            });

            lastEdited = null;
            lastEditedIndex = -1;
            SettingsListDataGrid.IsEnabled = true;
        }

        /// <summary>
        /// Creates the items and binds the functions to the relay command object.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                // The command is created once and reused, so the constructor bindings always get
                // the same instance.
                if (_UpdateCommand == null)
                {
                    _UpdateCommand = new RelayCommand(param => CommitUpdate());
                }
                return _UpdateCommand;
            }
        }

        /// <summary>
        /// Defines what the revert button does per click
        /// </summary>
        public ICommand RevertCommand
        { 
            get
            {
                if (_RevertCommand == null)
                {
                    _RevertCommand = new RelayCommand(param => RevertChanges());
                }
                return _RevertCommand;
            }
        }

        public void DisplayCheckmark(object sender, EventArgs e)
        {
            Checkmark.Visibility = Visibility.Hidden;
            timer.Stop();
            timer.Tick -= DisplayCheckmark;
        }
        public void DisplayCross(object sender, EventArgs e)
        {
            Cross.Visibility = Visibility.Hidden;
            timer.Stop();
            timer.Tick -= DisplayCross;
        }
        #endregion

        /// <summary>
        /// Sets the observable collection that will appear in the settings datagrid.
        /// </summary>
        public ObservableCollection<Setting> SettingsObservable = new ObservableCollection<Setting>();

        ICommand _UpdateCommand { get; set; }
        ICommand _RevertCommand { get; set; }
    }
}
