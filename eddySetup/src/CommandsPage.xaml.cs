using System.Collections;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using eddyCalibration.EvneRex.Interface;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using Page = System.Windows.Controls.Page;
using Path = System.Windows.Shapes.Path;
using Canvas = System.Windows.Controls.Canvas;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
/*
 *      Sends commands to the server through UI buttons. 
 */


namespace eddySetup
{
    public partial class CommandsPage : Page
    {
        private Dictionary<string, byte> commands = new Dictionary<string, byte>();
        private bool _buttonsSetUp;
        private EvneRexAPI EvneRexAPI;
        private ArrayList commandButtonGrids = new();
        private Storyboard loadingAnimation;
        private Grid loadingCircleGrid;
        private bool debug = false;

        public CommandsPage(EvneRexAPI evnerexAPI)
        {
            InitializeComponent();
            // -1 means no button has been clicked yet. Button_Click checks this before it indexes
            // commandButtonGrids with LatestIndex.
            LatestIndex = -1;
            loadingAnimation = (Storyboard)Resources["LoadingAnimation"];
            loadingCanvas.Visibility = Visibility.Hidden;
            this.EvneRexAPI = evnerexAPI;
            commands = EvneRexAPI.GetCommands();
            // The timer is created here so that timer.Stop() on the first click has an instance to
            // work on, even before any result timer exists.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(5);

            SetUpCommandButtons();
        }

        private void SetUpCommandButtons()
        {
            EvneRexAPI.GetCommands();
            int subtract = 0;
            /*  
                All commands the server returns are displayed, except those tagged with the 'h' (Hidden) postfix, which are shown only in debug mode.
            */ 
            foreach (var command in commands)
            {   
                if (EvneRexAPI.ParsePostfixes(command.Key).Contains(SettingTag.Hidden) == true && debug == false) 
                {
                    // Count the hidden settings seen so far. The index below subtracts this count
                    // so it matches the button's slot in commandButtonGrids. For example, with
                    // commands A=1 (setting), B=2 and debug off, B is at dictionary position 1,
                    // minus one hidden command, so its index is 0.
                    subtract++;
                }
                else
                {  
                    // Creates a button
                    var listButton = new Button();
                    listButton.FontSize = 15;
                    listButton.FontWeight = FontWeights.Normal;
                    listButton.Content = Utilities.FormatCamelCase(command.Key);
                    // Subtracts the offset amount of buttons before it, as I have set up all setting buttons to appear on the settings page
                    int index = commands.Values.ToList().IndexOf(command.Value) - subtract;
                    // Adds event to call function which communicates with server
                    listButton.Click += (sender, e) => Button_Click(sender, e, command.Value, index);
                    // Finds associated style
                    listButton.Style = (Style)FindResource("CommandButton");

                    var buttonGrid = new Grid();
                    var buttonColumn = new ColumnDefinition();
                    var iconColumn = new ColumnDefinition();
                    // The first column gets a fixed width. Without it, the second column takes the
                    // same width as the first and there is no room for the icon.
                    buttonColumn.Width = new GridLength(300);
                    buttonGrid.ColumnDefinitions.Add(buttonColumn);
                    buttonGrid.ColumnDefinitions.Add(iconColumn);
                    buttonGrid.Width = 300;
                    Grid.SetColumn(listButton, 0);
                    buttonGrid.Children.Add(listButton);
                    CommandButtonListView.Items.Add(buttonGrid);
                    // Saves to array to easily tell if any of button grids are clicked
                    commandButtonGrids.Add(buttonGrid);

                    /*  
                        Need to add a second column and adjust spacing (and width of full) once clicked, to fit the animation
                        Therefore two columns, fixed widths are assigned because otherwise it mirrors the first column width
                    */
                }
           }
        }

        int LatestIndex;
        DispatcherTimer timer;

        private async void Button_Click(object sender, RoutedEventArgs e, byte value, int index)
        {
            // Removes the timer on the previous button press, if it's still waiting for the timer to display once
            if (LatestIndex > -1)
            {
                // A click within 5 seconds of the last result stops the pending hide. The next
                // line then clears the old icon itself, from the grid of the previous LatestIndex.
                timer.Stop();
                RemoveCanvases();
            }
            // LatestIndex must be set before the timers fire, because DisplayCheckmark and
            // DisplayCross remove the icon from the grid at this index.
            LatestIndex = index;
            Trace.WriteLine("Send command called with value: " + value);
            Trace.WriteLine("Send command called from: " + sender?.ToString());

            // Set visibilities of animations/UI feedback
            Checkmark.Visibility = Visibility.Hidden;
            Cross.Visibility = Visibility.Hidden;
            ChangeUIOnButtonClick(loadingCanvas, index);

            // Change all buttons to be the width of themselves, so the loading animation can fit
            foreach (Grid grid in commandButtonGrids)
            {
                // Cast each grid just to be certain its type Button
                double width = ((Button)grid.Children[0]).ActualWidth;
                // Shrink the first column to the button's own width so the spinner, tick or cross
                // fits in column 1 next to it.
                grid.ColumnDefinitions[0].Width = new GridLength(width);
                ((Button)grid.Children[0]).IsEnabled = false;
            }
            // If debug is active, send a command as 'client debug' to generate a response from the server.
            bool sent = false;
            if (debug)
            {
                // The send runs off the UI thread so the spinner keeps turning. The result is
                // written to sent there and read only after the await.
                await Task.Run(() => sent = EvneRexAPI.DebugCommunicate(true));
            }
            else
            {
                await Task.Run(() => sent = EvneRexAPI.SendCommand(value));
            }

            // Every change to the grids and canvases has to run on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // Reset loading screen animation
                loadingCanvas.Visibility = Visibility.Hidden;
                loadingAnimation.Pause();
                // Re-enable all buttons
                foreach (var grid in commandButtonGrids)
                {
                    ((Button)((Grid)grid).Children[0]).IsEnabled = true;
                }

                // Remove the loading animation from the clicked button's grid
                ((Grid)commandButtonGrids[index]).Children.Remove(loadingCanvas);

                // Give a response based on whether the EvneRexAPI was able to send & receive a response
                if (sent == true)
                {
                    ChangeUIOnButtonClick(Checkmark, index);  
                    // Each result gets a new timer, so the result icon stays for 5 seconds before
                    // its Tick handler hides it.
                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(5);
                    timer.Tick += DisplayCheckmark;
                    timer.Start();
                } 
                else
                {
                    ChangeUIOnButtonClick(Cross, index);  
                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(5);
                    timer.Tick += DisplayCross;
                    timer.Start();
                }
            });
        }

        /// <summary>
        /// Checkmark, Cross and loadingCanvas are single shared elements. A WPF element can have
        /// only one parent, so each is detached from ParentGrid before it is added to a button
        /// grid.
        /// </summary>
        private void ChangeUIOnButtonClick(Canvas cv, int index)
        {
            // Removes the icon from the side of UI
            ParentGrid.Children.Remove(cv);

            // Retrieve grid based on the index of the button that triggered this function
            Grid grid = (Grid)commandButtonGrids[index];

            // Displays in the second column of the button's grid
            Grid.SetColumn(cv, 1);
            grid.Children.Add(cv);

            cv.Visibility = Visibility.Visible;
            // The spinner storyboard is started on every call, including when the tick or cross is
            // shown.
            loadingAnimation.Begin();
        }

        /// <summary>
        /// Stops its own timer so it fires once, then takes the tick out of the most recently
        /// clicked grid.
        /// </summary>
        public void DisplayCheckmark(object sender, EventArgs e)
        {
            (sender as DispatcherTimer)?.Stop();
            // Need to remove first, since removing in click causes the canvas to be removed by now, when it's not. 
            ((Grid)commandButtonGrids[LatestIndex]).Children.Remove(Checkmark);
            Checkmark.Visibility = Visibility.Hidden;
        }

        public void DisplayCross(object sender, EventArgs e)
        {
            (sender as DispatcherTimer)?.Stop();
            ((Grid)commandButtonGrids[LatestIndex]).Children.Remove(Cross);
            Cross.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clears any result icon left on the previously clicked button. Removing an element that
        /// is not a child does nothing.
        /// </summary>
        private void RemoveCanvases()
        {
            Grid grid = (Grid)commandButtonGrids[LatestIndex];
            grid.Children.Remove(Checkmark);
            grid.Children.Remove(Cross);
        }
    }
}
