/*
 * Hosts the connection page, which lets the user pick USB or LAN, choose a matching serial device,
 * connect through an EvneRexAPI instance and then open Info, Settings or Commands pages in an
 * inner frame. Picking USB fills the port list from Windows device enumeration and starts a
 * one-second timer that refreshes the list whenever the set of serial port names changes while no
 * live connection exists. Connect and Disconnect run the API calls on a worker task, then update
 * the UI and the shared connected flag. A single button is rebound between ConnectCommand and
 * DisconnectCommand as the connection state changes. Popups close themselves after five seconds
 * through dispatcher timers.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;

using eddyCalibration.EvneRex.Interface;
using CommunicatorInterface;

using Windows.Devices.Enumeration;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using Serilog;

using Microsoft.Win32;
using System.Text.Json;

using System.IO;
using System.IO.Ports;
using System.Windows.Data;



namespace eddySetup
{
    public partial class ConnectionTypeSelectorPage : Page
    {

        


        /// <summary>
        /// When true, the constructor opens the API on a fixed port through DebugConnect and adds
        /// the tabs at once, and tab clicks are handled even without a real connection.
        /// </summary>
        private bool debug = false;

        private EvneRexTab currentTab;

        /// <summary>
        /// Set from the result of Connect and Disconnect; tab clicks open pages only while it is
        /// true or debug is on.
        /// </summary>
        private bool connected = false;


        /// <summary>
        /// After PopulateCOMPortComboBox runs, this holds device display names rather than bare
        /// port names, so ParsePort is needed to get the port out of the selected entry.
        /// </summary>
        public ObservableCollection<string> AvailableCOMPorts { get; set; }
        public ObservableCollection<EvneRexTab> Tabs { get; set; }

        private SerialPort _serialPort;

        /// <summary>
        /// Stays null until Connect or debug mode creates it, and each Connect attempt replaces it
        /// with a new instance.
        /// </summary>
        private EvneRexAPI _EvneRexAPI;

        private string hardware = "EvneRex";

        public string[] AvailableConnectionMethods { get; set; } = { "USB", "LAN" };



        private Wpf.Ui.Controls.ListViewItem lvi;
        private Wpf.Ui.Controls.ListViewItem settingsListViewItem;
        private Wpf.Ui.Controls.ListViewItem commandsListViewItem;


        /// <summary>
        /// Taken from the page resources; the constructor starts it and pauses it straight away so
        /// later attempts only need Resume and Pause.
        /// </summary>
        private Storyboard loadingAnimation;

        /// <summary>
        /// Closes the general popup five seconds after ShowPopup_Click opens it; KeepAliveTimer
        /// does the same for the connection-lost popup.
        /// </summary>
        private DispatcherTimer timer;
        private DispatcherTimer KeepAliveTimer;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
        /// CheckSerialPorts hands UI work to the Dispatcher. It is only started once USB is chosen.
        /// </summary>
        private System.Timers.Timer AvailableSerialPortsTimer;
        /// <summary>
        /// Port names from the previous scan, compared with the current scan to find out whether
        /// the list must be rebuilt.
        /// </summary>
        private string[] PreviousPorts;

        public ConnectionTypeSelectorPage()
        {
            InitializeComponent();

            // Builds a private service container only to get a logger factory that writes to
            // Serilog and the console.
            ServiceCollection services = new ServiceCollection();
            services.AddLogging(builder =>
            {
                builder.ClearProviders();
                builder.AddSerilog();
                builder.AddConsole();
            });

            ILogger<EvneRexAPI> logger = services.BuildServiceProvider().GetRequiredService<ILoggerFactory>().CreateLogger<EvneRexAPI>();

            // Lets XAML bindings to the command properties and the Tabs and AvailableCOMPorts
            // collections resolve against this page.
            DataContext = this;

            loadingAnimation = (Storyboard)Resources["LoadingAnimation"];


            loadingCanvas.Visibility = Visibility.Hidden;
            loadingAnimation.Begin();
            loadingAnimation.Pause();

            AvailableCOMPorts = new ObservableCollection<string>();

            settingsListViewItem = new Wpf.Ui.Controls.ListViewItem();
            settingsListViewItem.Content = "Settings";

            commandsListViewItem = new Wpf.Ui.Controls.ListViewItem();
            commandsListViewItem.Content = "Commands";

            // Gives the combo box bare port names at startup; PopulateCOMPortComboBox later
            // replaces them with filtered device names.
            foreach (string port in SerialPort.GetPortNames())
            {
                AvailableCOMPorts.Add(port);
            }

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(5);
            timer.Tick += Timer_Tick;


            KeepAliveTimer = new DispatcherTimer();
            KeepAliveTimer.Interval = TimeSpan.FromSeconds(5);
            KeepAliveTimer.Tick += KeepAliveTimerTick;

            // Created with a one-second interval but not started;
            // ConnectionTypeSelector_SelectionChanged subscribes and starts it when USB is picked.
            AvailableSerialPortsTimer = new System.Timers.Timer(1000);

            Tabs = new ObservableCollection<EvneRexTab>();


            if (debug)
            {
                _EvneRexAPI = new EvneRexAPI(logger, "COM5", 8, debug);

                _EvneRexAPI.DebugConnect();

                TabLabel.Content = "TABS";

                Tabs.Add(EvneRexTab.INFO);
                Tabs.Add(EvneRexTab.SETTINGS);
                Tabs.Add(EvneRexTab.COMMANDS);


            }

            // Shows the landing page in the inner frame until a tab is opened.
            LandingPage landingPage = new LandingPage();
            menuFrame.Navigate(landingPage);
        }

        public void ListViewItem_MouseClick(object sender, MouseButtonEventArgs e)
        {

            if (connected || debug)
            {
                // Works when the selected item's text is an EvneRexTab name, as the entries added
                // to Tabs are; other text is ignored.
                if (Enum.TryParse(tabMenu.SelectedItem.ToString(), out EvneRexTab selectedItem))
                {

                    // One-shot subscription: GivePayloadToXAML removes itself on the next
                    // Navigated event, so repeated clicks don't pile up handlers.
                    menuFrame.Navigated += GivePayloadToXAML;

                    switch (selectedItem)
                    {
                        case EvneRexTab.INFO:

                            currentTab = EvneRexTab.INFO;

                            // Each click builds a new page around the current API instance instead
                            // of reusing an earlier one.
                            InfoPage infoPage = new InfoPage(_EvneRexAPI);

                            menuFrame.Navigate(infoPage);

                            break;
                        case EvneRexTab.SETTINGS:

                            currentTab = EvneRexTab.SETTINGS;

                            SettingsPage settingsPage = new SettingsPage(_EvneRexAPI);

                            menuFrame.Navigate(settingsPage);

                            break;
                        case EvneRexTab.COMMANDS:

                            currentTab = EvneRexTab.COMMANDS;

                            CommandsPage commandPage = new CommandsPage(_EvneRexAPI);

                            menuFrame.Navigate(commandPage);
                            break;

                    }

                }
            }

        }



        private void GivePayloadToXAML(object sender, NavigationEventArgs e)
        {

            menuFrame.Navigated -= GivePayloadToXAML;
        }

        /// <summary>
        /// Does nothing unless a port entry is selected. The UI is locked and the spinner shown
        /// first, the blocking Connect call runs on a worker task, and the result then decides
        /// between the success layout and the failure path.
        /// </summary>
        private async void Connect()
        {
            if (COMPortSelector.SelectedItem != null)
            {
                ChangeUIOnConnectionAttempt();

                // For example "USB Serial Device (COM3)" becomes "COM3".
                string port = ParsePort(COMPortSelector.SelectedItem.ToString());

                ServiceCollection services = new ServiceCollection();
                services.AddLogging(builder =>
                {
                    builder.ClearProviders();
                    builder.AddSerilog();
                });
                ILogger<EvneRexAPI> logger = services.BuildServiceProvider().GetRequiredService<ILoggerFactory>().CreateLogger<EvneRexAPI>();

                _EvneRexAPI = new EvneRexAPI(logger, port, 8, false);

                // Lets a dropped link start Disconnect with ConnectionLost; Disconnect removes
                // this handler again once the UI has been reset.
                _EvneRexAPI.ConnectionDead += OnConnectionDied;

                DataContext = this;

                connected = false;

                // Running Connect off the UI thread keeps the spinner animating while the port
                // handshake blocks.
                await Task.Run(() => connected = _EvneRexAPI.Connect(true));

                this.Dispatcher.Invoke(() =>
                {

                    loadingCanvas.Visibility = Visibility.Hidden;

                    loadingAnimation.Pause();

                    if (connected)
                    {
                        ChangeUIOnConnectionSuccessful();

                        Trace.WriteLine("Connected successfully to port " + port);

                    }
                    else
                    {
                        ChangeUIOnConnectionFailed();

                        // A failed attempt closes the port here, so the next attempt with a new
                        // API instance can open it again.
                        _EvneRexAPI.ClosePort();

                        System.Windows.MessageBox.Show(hardware + " configuration error - Connection could not be established", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Yes);


                        Trace.WriteLine("Connection failed");

                    }
                });
            }
        }

        /// <summary>
        /// Treats a false return from the API's Disconnect as still connected. A manual disconnect
        /// that fails leaves the UI unchanged, but a lost connection always resets the UI and
        /// unhooks the event, whatever Disconnect returned.
        /// </summary>
        private async void Disconnect(DisconnectReason disconnectReason)
        {
            Trace.WriteLine("In disconnect function of xaml.cs");
            await Task.Run(() => connected = !_EvneRexAPI.Disconnect());

            this.Dispatcher.Invoke(() =>
            {
                if (connected && disconnectReason != DisconnectReason.ConnectionLost)
                {
                    Trace.WriteLine("Disconnect unsuccessfull");
                }
                else
                {
                    _EvneRexAPI.ConnectionDead -= OnConnectionDied;
                    ChangeUIOnDisconnect();

                    if(disconnectReason == DisconnectReason.ConnectionLost)
                    {
                        // Only a lost connection shows the keep-alive popup, which KeepAliveTimer
                        // closes after five seconds.
                        ShowKeepAlivePopup();
                    }


                    Trace.WriteLine("Disconnect successfull");
                }


            });

        }

        // for testing purposes

        private void TestFunction()
        {
            // Sends a calibration start, then set points 0 to 49, and stops at the first one that
            // fails; the stop command and ClosePort run whether or not the start succeeded.
            if (_EvneRexAPI.SendCommand((byte)Payload.StartCalibration))
            {
                for (int i = 0; i < 50; i++)
                {
                    if (!_EvneRexAPI.SendCommand((byte)Payload.SetCalibrationPoint, i))
                    {
                        Trace.WriteLine("Error during setPoint loop iteration number: " + i.ToString());
                        break;
                    }
                }

            }
            _EvneRexAPI.SendCommand((byte)Payload.StopCalibration);
            _EvneRexAPI.ClosePort();
        }

        private void Navigate()
        {
            NavigationService.Navigate(new Uri("startPage.xaml", UriKind.Relative));

            Trace.WriteLine("Naviagte called");
        }

        private void StartRead()
        {
            _EvneRexAPI.StartRead();

        }

        private void StopRead()
        {
            _EvneRexAPI.StopRead();
        }

        /// <summary>
        /// Disconnect is async void and is not awaited, so the trace line can be written before the
        /// teardown has finished.
        /// </summary>
        public async void OnConnectionDied(object sender, EventArgs e)
        {
            Disconnect(DisconnectReason.ConnectionLost);
            Trace.WriteLine("Connection died");
        }

        private async void ConnectionTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ChangeUIOnDisconnect sets the index to -1, which raises this event with nothing
            // selected; returning here avoids reading a null SelectedItem.
            if (ConnectionTypeSelector.SelectedIndex == -1)
            {
                return;
            }

            if (ConnectionTypeSelector.SelectedItem.Equals("USB"))
            {
                PopulateCOMPortComboBox(SerialPort.GetPortNames());
                // USB is chosen again after each disconnect, so the handler is removed before it
                // is added, to scan once per tick.
                AvailableSerialPortsTimer.Elapsed -= CheckSerialPorts;
                AvailableSerialPortsTimer.Elapsed += CheckSerialPorts;
                // Takes the first snapshot so the timer only rebuilds the list once the port set
                // changes from now on.
                PreviousPorts = SerialPort.GetPortNames();
                AvailableSerialPortsTimer.Start();
            }
            else
            {
                // Any selection other than USB disables port selection and connecting.
                PortLabel.Content = "LAN is not yet available";
                COMPortSelector.IsEnabled = false;
                COMPortSelector.SelectedIndex = -1;
                ConnectButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rebuilds AvailableCOMPorts from enumerated devices rather than from the ports argument.
        /// An entry is kept only if its interface is enabled, its display name contains "com" in
        /// any case and its instance id contains the fixed VID/PID fragment.
        /// </summary>
        private async void PopulateCOMPortComboBox(string[] ports)
        {
            Trace.WriteLine("Populate function called");
            ConnectionTypeSelector.IsEnabled = true;
            COMPortSelector.IsEnabled = true;
            PortLabel.Content = "Select your DEEneos COM port";

            AvailableCOMPorts.Clear();

            foreach (DeviceInformation device in await GetDeviceNames())
            {
                // bool.Parse throws if the property's text is not "True" or "False", and each
                // property lookup expects the key to be present.
                if (bool.Parse(device.Properties["System.Devices.InterfaceEnabled"].ToString())
                    && device.Properties["System.ItemNameDisplay"].ToString().ToLower().Contains("com")
                    && device.Properties["System.Devices.DeviceInstanceId"].ToString().Contains("VID_0483&PID_A4C7"))
                {
                    AvailableCOMPorts.Add((string)device.Properties["System.ItemNameDisplay"]);
                }
            }

            // Selecting the first entry raises PortSelector_SelectionChanged and enables Connect.
            // Setting the connection type index to 0 can raise
            // ConnectionTypeSelector_SelectionChanged again when another index was selected.
            if (AvailableCOMPorts.Count > 0)
            {
                COMPortSelector.SelectedIndex = 0;
                ConnectionTypeSelector.SelectedIndex = 0;
            }
            else
            {
                COMPortSelector.IsEnabled = false;
            }
        }

        /// <summary>
        /// Asks Windows for every device interface in one fixed interface class and returns them as
        /// a list for the filter in PopulateCOMPortComboBox.
        /// </summary>
        private async Task<List<DeviceInformation>> GetDeviceNames()
        {
            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync("System.Devices.InterfaceClassGuid:=\"{A5DCBF10-6530-11D2-901F-00C04FB951ED}\"");
            Trace.WriteLine("There are " + devices.Count.ToString() + " devices");
            return devices.ToList();
        }

        /// <summary>
        /// The Connect button is enabled only while a port entry is selected; this is also what
        /// enables it again after ChangeUIOnDisconnect disables it.
        /// </summary>
        private void PortSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (COMPortSelector.SelectedItem != null)
            {
                ConnectButton.IsEnabled = true;
            }
            else
            {
                ConnectButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Locks every input while an attempt runs; ChangeUIOnConnectionFailed unlocks them again
        /// and clears the port selection.
        /// </summary>
        private void ChangeUIOnConnectionAttempt()
        {
            loadingCanvas.Visibility = Visibility.Visible;
            loadingAnimation.Resume();
            ConnectButton.IsEnabled = false;
            ConnectionTypeSelector.IsEnabled = false;
            COMPortSelector.IsEnabled = false;
        }

        private void ChangeUIOnConnectionSuccessful()
        {
            TabLabel.Content = "TABS";

            // Tabs are only added here and in debug startup, and ChangeUIOnDisconnect clears them,
            // so a fresh connection starts from an empty list.
            Tabs.Add(EvneRexTab.INFO);
            Tabs.Add(EvneRexTab.SETTINGS);
            Tabs.Add(EvneRexTab.COMMANDS);

            // The binding to ConnectCommand is removed before the new one is set, so one button
            // does both jobs: it now runs DisconnectCommand.
            BindingOperations.ClearBinding(ConnectButton, ButtonBase.CommandProperty);
            Binding disconnectBinding = new Binding("DisconnectCommand");
            disconnectBinding.Source = this;
            ConnectButton.SetBinding(ButtonBase.CommandProperty, disconnectBinding);

            ConnectButton.Content = "Disconnect";
            ConnectButton.IsEnabled = true;
        }

        private void ChangeUIOnConnectionFailed()
        {
            ConnectButton.IsEnabled = true;
            ConnectionTypeSelector.IsEnabled = true;
            COMPortSelector.IsEnabled = true;
            COMPortSelector.SelectedIndex = -1;
        }

        /// <summary>
        /// Returns the page to its pre-connection state. The button stays disabled until a new port
        /// is picked, and clearing menuFrame drops whichever tab page was shown.
        /// </summary>
        private void ChangeUIOnDisconnect()
        {
            TabLabel.Content = "";
            ConnectButton.Content = "Connect";
            ConnectButton.IsEnabled = false;
            ConnectionTypeSelector.IsEnabled = true;
            ConnectionTypeSelector.SelectedIndex = -1;
            COMPortSelector.SelectedIndex = -1;

            // Restores the ConnectCommand binding that ChangeUIOnConnectionSuccessful replaced.
            BindingOperations.ClearBinding(ConnectButton, ButtonBase.CommandProperty);
            Binding connectBinding = new Binding("ConnectCommand");
            connectBinding.Source = this;
            ConnectButton.SetBinding(ButtonBase.CommandProperty, connectBinding);

            Tabs.Clear();
            menuFrame.Content = null;
        }

        /// <summary>
        /// This and the other command properties create their RelayCommand on first access with
        /// ??=, so each binding gets the same instance from then on.
        /// </summary>
        public ICommand RouteCommand
        {
            get
            {
                return _routeCommand ??= new RelayCommand(param =>
                {
                    Navigate();
                });
            }
        }

        /// <summary>
        /// Unlike the other commands, each call makes a new RelayCommand and overwrites
        /// closeCommand before returning it.
        /// </summary>
        public ICommand GetCloseCommand()
        {
            SetCloseCommand(new RelayCommand(param => OnClose()));

            return closeCommand;
        }

        private void SetCloseCommand(ICommand value)
        {
            closeCommand = value;
        }


        /// <summary>
        /// Tries a proper Disconnect when an API exists and falls back to closing the port if
        /// Disconnect throws; with no API it does nothing.
        /// </summary>
        private void OnClose()
        {

            if(_EvneRexAPI != null)
            {
                try
                {
                    _EvneRexAPI.Disconnect();
                    Trace.WriteLine("On Close called");

                }
                catch (Exception)
                {
                    Trace.WriteLine("Fell into catch block");
                    _EvneRexAPI.ClosePort();
                }
            }
        }

        private ICommand _routeCommand { get; set; } = null;
        private ICommand _connectCommand { get; set; } = null;
        private ICommand _disconnectCommand { get; set; } = null;

        private ICommand _startReadCommand { get; set; } = null;

        private ICommand _stopReadCommand { get; set; } = null;
        private ICommand _testCommand { get; set; } = null;
        private ICommand closeCommand { get; set; } = null;

        public ICommand ConnectCommand
        {
            get
            {
                return _connectCommand ??= new RelayCommand(param =>
                {


                    Connect();
                });
            }
        }

        public ICommand DisconnectCommand
        {
            get
            {
                return _disconnectCommand ??= new RelayCommand(param =>
                {
                    Disconnect(DisconnectReason.ManualDisconnect);
                });

            }
        }

        public ICommand StartReadCommand
        {
            get
            {
                return _startReadCommand ??= new RelayCommand(param =>
                {
                    StartRead();
                });
            }
        }

        public ICommand StopReadCommand
        {
            get
            {
                return _stopReadCommand ??= new RelayCommand(param =>
                {
                    StopRead();
                });
            }
        }

        public ICommand TestCommand
        {
            get
            {
                return _testCommand ??= new RelayCommand(param =>
                {
                    TestFunction();
                });
            }
        }

        private void ShowPopup_Click()
        {
            popup.IsOpen = true;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            popup.IsOpen = false;
            timer.Stop();
        }

        private void ShowKeepAlivePopup()
        {
            KeepAlivePopup.IsOpen = true;
            KeepAliveTimer.Start();
        }
        private void KeepAliveTimerTick(object sender, EventArgs e)
        {
            KeepAlivePopup.IsOpen = false;
            KeepAliveTimer.Stop();
        }

        /// <summary>
        /// Takes everything from the first "COM" up to the character before the last. For "USB
        /// Serial Device (COM3)", IndexOf gives 19, the length is 24 and Substring(19, 4) gives
        /// "COM3". If "COM" is absent, IndexOf returns -1 and Substring throws.
        /// </summary>
        string ParsePort(string port)
        {
            int start_index = port.IndexOf("COM");
            return port.Substring(start_index, port.Length - start_index - 1);
        }

        /// <summary>
        /// Takes the device configuration as JSON bytes, XORs them through encode, stores the
        /// Base64 text in a file named config next to the executable, and overwrites any earlier
        /// copy.
        /// </summary>
        private void SerializeToBinary()
        {
            string result = Convert.ToBase64String(encode(_EvneRexAPI.GetJsonAsByteArray(), "CONFIG_KEY_PLACEHOLDER".ToCharArray()).ToArray());
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\config", result);
        }

        /// <summary>
        /// Reverses SerializeToBinary: reads the config file, undoes the Base64 and XOR passes with
        /// the same key, and sends the bytes to the device as JSON.
        /// </summary>
        private void DeserializeFromBinary()
        {
            string encryptedConfigString = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\config");
            byte[] decodedConfig = decode(encryptedConfigString, "CONFIG_KEY_PLACEHOLDER".ToCharArray());
            _EvneRexAPI.SendJson(decodedConfig);
        }

        /// <summary>
        /// XOR undoes itself, so running the same passes in the same order with the same key gives
        /// back the bytes that encode received.
        /// </summary>
        private byte[] decode(string s, char[] key)
        {
            List<byte> bytes = Convert.FromBase64String(s).ToList();

            for (int i = 0; i < key.Length; i++)
            {
                // ToList runs each pass at once, so the lambda uses the current key character
                // before i moves on. The char-to-byte cast keeps only the low 8 bits of the XOR
                // result.
                bytes = bytes.Select(b => (byte)(b ^ key[i])).ToList();
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Makes one full pass over the data for each key character, each time XORing every byte
        /// with that character and building a new list.
        /// </summary>
        private List<byte> encode(List<byte> data, char[] key)
        {
            for (int i = 0; i < key.Length; i++)
            {
                Trace.WriteLine("Encrypting pass " + (i + 1));
                data = data.Select(b => (byte)(b ^ key[i])).ToList();
            }
            return data;

        }

        /// <summary>
        /// Runs on each one-second timer tick. While no live connection exists, it compares the
        /// current port names with the last snapshot and, when they differ, rebuilds the device
        /// list on the UI thread.
        /// </summary>
        private void CheckSerialPorts(object sender, ElapsedEventArgs e)
        {
            string[] currentPorts = SerialPort.GetPortNames();

            // During a live connection the list is left alone, so a port change can't clear the
            // selection of the open port.
            if (_EvneRexAPI == null || !_EvneRexAPI.IsConnectionAlive())
            {
                // SequenceEqual depends on order, so the same ports returned in a different order
                // also count as a change.
                if (PreviousPorts == null || !currentPorts.SequenceEqual(PreviousPorts))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        PopulateCOMPortComboBox(currentPorts);
                    });

                    foreach (var port in currentPorts)
                    {
                        Trace.WriteLine(port);
                    }

                    // The snapshot is replaced only after a rebuild, so the next tick compares
                    // against the list now on screen.
                    PreviousPorts = currentPorts;
                }
            }

        }
    }
}
