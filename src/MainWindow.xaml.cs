/*
 * Runs a one-window ink drawing editor. Its routed command handlers open strokes from Ink
 * Serialized Format files and save them back, and it autosaves to a hidden backup file beside the
 * executable. Window_Loaded first offers to restore a leftover backup, then starts a UI-thread
 * timer. Each tick deletes the backup and rewrites it on a BackgroundWorker: the worker opens the
 * file but hands stroke serialization to the UI thread. Window_Closing stops the timer, waits for
 * any running autosave and deletes the backup, so a backup found at startup means the last session
 * did not close this way.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace AutosavePaint
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        readonly string _backupDirectoryPath;
        /// <summary>
        /// Full backup path, shared by the autosave tick, its completion handler, the startup
        /// restore prompt and window closing.
        /// </summary>
        string _backupFile;

        private const string BACKUP_DIRECTORY = "Autosave";
        /// <summary>
        /// Converted to milliseconds when the timer is built, so 20 becomes 20000 ms between ticks.
        /// </summary>
        private const int AUTOSAVE_INTERVAL_SECONDS = 20;
        private const string BACKUP_FILE_NAME = "PaintAppBackup.bk";

        /// <summary>
        /// Holds only the most recently started autosave worker; Window_Closing checks this one for
        /// IsBusy.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        private DispatcherTimer _dispatcherTimer;

        public MainWindow()
        {
            InitializeComponent();
            statusBarItem.Content = "Ready";
            // The backup folder sits beside the executable, so autosave needs write access to
            // the install directory; without it the program still starts and each autosave
            // reports its failure in the status bar.
            _backupDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + BACKUP_DIRECTORY;
            _backupFile = _backupDirectoryPath + @"\" + BACKUP_FILE_NAME;

            try
            {
                if (!Directory.Exists(_backupDirectoryPath))
                {
                    Directory.CreateDirectory(_backupDirectoryPath);
                    MakeDirectoryHidden(_backupDirectoryPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These four commands are always enabled; none depends on canvas or file state.
        /// </summary>
        public void CanNew(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = true;

        public void CanOpen(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = true;

        public void CanSave(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = true;

        public void CanExit(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = true;

        public void New(object sender, ExecutedRoutedEventArgs e)
        {
            // Clearing leaves the backup file alone; the next timer tick replaces it with the now
            // empty canvas.
            inkCanvas.Strokes.Clear();
            statusBarItem.Content = "Ready";
        }

        public void Open(object sender, ExecutedRoutedEventArgs e)
        {
            var ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.Filter = "Ink Serialized Format (*.isf)|*.isf|All files (*.*)|*.*";
            if (ofd.ShowDialog(this) == true)
            {
                var fileName = ofd.FileName;
                // Lowercasing makes the check case-insensitive, so "Drawing.ISF" passes; files
                // picked through the "All files" filter are still rejected unless they end in
                // .isf.
                if (!fileName.ToLower().EndsWith(".isf"))
                {
                    MessageBox.Show("The requested file is not a Ink Serialized Format file\r\n\r\nplease retry", Title);
                    return;
                }
                if (Open(fileName))
                    statusBarItem.Content = "Loaded";
                else
                    statusBarItem.Content = "An error occured while opening the file";
            }
        }

        /// <summary>
        /// Returns false on any failure without rethrowing. The strokes are cleared before the
        /// stream is opened, so a failed load leaves the canvas empty.
        /// </summary>
        private bool Open(string fileName)
        {
            FileStream fs = null;

            try
            {
                inkCanvas.Strokes.Clear();
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                // Assigns a new collection built from the stream rather than adding to the
                // existing one.
                inkCanvas.Strokes = new System.Windows.Ink.StrokeCollection(fs);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

            return true;
        }

        public void Save(object sender, ExecutedRoutedEventArgs e)
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "Ink Serialized Format (*.isf)|*.isf";

            if (sfd.ShowDialog() == true)
            {
                // Save rethrows for the autosave worker; here the failure goes to the status bar.
                try
                {
                    Save(sfd.FileName);
                }
                catch (Exception)
                {
                    statusBarItem.Content = "An error occured while saving the design";
                }
            }
        }

        /// <summary>
        /// Returns true or throws. The menu Save catches the exception; when run by the autosave
        /// worker, the exception becomes RunWorkerCompleted's e.Error.
        /// </summary>
        private bool Save(string fileName)
        {
            FileStream fs = null;
            try
            {
                // FileMode.Create truncates an existing file or creates a new one.
                fs = File.Open(fileName, FileMode.Create);

                // Since Save should be executed on UI thread
                ExecuteOnUIThread(() => inkCanvas.Strokes.Save(fs));
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

            return true;
        }

        public void Exit(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns true as soon as the worker starts, not when the save finishes; the result
        /// arrives later in OnSaveAsyncCompletion. A failure here only means the worker could not
        /// be started.
        /// </summary>
        private bool SaveAsync(string fileName)
        {
            try
            {
                _backgroundWorker = new BackgroundWorker();
                _backgroundWorker.DoWork += (bw, e) => Save(fileName);
                _backgroundWorker.RunWorkerCompleted += OnSaveAsyncCompletion;
                _backgroundWorker.RunWorkerAsync();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, the UI thread here, so the
        /// status bar can be set directly.
        /// </summary>
        private void OnSaveAsyncCompletion(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                statusBarItem.Content = "An error occured while saving the design";
                // Removes a partly written backup so a broken file is not offered at the next
                // startup.
                DeleteBackupFile();
            }
            else
            {
                statusBarItem.Content = "Saved";
                // Hides the backup only after a complete write, which is why each tick deletes it
                // before writing again.
                MakeFileHidden(_backupFile);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The backup is checked before the timer exists, so no tick can delete or overwrite it
            // while the prompt is open.
            CheckAndLoadBackupFile();

            _dispatcherTimer = new DispatcherTimer();
            // 20 * 1000 = 20000 ms; DispatcherTimer ticks run on the UI thread, so PeriodicSave
            // may touch the status bar.
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(AUTOSAVE_INTERVAL_SECONDS * 1000);
            _dispatcherTimer.Tick += PeriodicSave;
            _dispatcherTimer.Start();
            statusBarItem.Content = "Ready";
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_dispatcherTimer != null)
            {
                _dispatcherTimer.Stop();
                _dispatcherTimer = null;
            }
            // An autosave still running would write the backup again after it is deleted, so the
            // window closes once that save has completed.
            if (_backgroundWorker != null && _backgroundWorker.IsBusy)
            {
                e.Cancel = true;
                // Once the save finishes, Close runs again; that second pass finds the worker idle
                // and deletes the backup.
                _backgroundWorker.RunWorkerCompleted += (bw, args) => Close();
                return;
            }
            // Deleting on a normal close is what lets CheckAndLoadBackupFile treat a remaining
            // backup as a crash.
            DeleteBackupFile();
        }

        private void PeriodicSave(object o, EventArgs e)
        {
            statusBarItem.Content = "Saving";
            // The folder can be deleted while the app runs, so it is recreated before each
            // autosave, not only in the constructor. If it cannot be made, the save below fails
            // and reports the error.
            try
            {
                if (!Directory.Exists(_backupDirectoryPath))
                {
                    Directory.CreateDirectory(_backupDirectoryPath);
                    MakeDirectoryHidden(_backupDirectoryPath);
                }
            }
            catch (Exception)
            {
            }
            // Windows refuses FileMode.Create on an existing hidden file, and the last successful
            // autosave left the backup hidden, so it is removed first.
            DeleteBackupFile();
            SaveAsync(_backupFile);
        }

        private void CheckAndLoadBackupFile()
        {
            // The backup survives only when the window did not close normally, since
            // Window_Closing deletes it.
            if(File.Exists(_backupFile))
            {
                var messageBoxResult = MessageBox.Show(
                  "Application encountered a fatal error last time."+ Environment.NewLine +"Do you wish to load the last auto saved design?", 
                   Title,
                  MessageBoxButton.YesNo);

                // Declining deletes the backup. Accepting keeps it on disk until the first timer
                // tick replaces it with the loaded strokes.
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    if (Open(_backupFile))
                        MessageBox.Show(
                            "Backup design has been loaded." + Environment.NewLine + "Kindly save the design to some location to avoid data loss.",
                            Title,
                            MessageBoxButton.OK);
                    else
                        MessageBox.Show(
                            "Error loading the backup design",
                            Title,
                            MessageBoxButton.OK);
                }
                else
                    DeleteBackupFile();
            }
        }

        /// <summary>
        /// Makes a given file hidden
        /// </summary>
        /// <param name="filename"></param>
        public static void MakeFileHidden(string filename)
        {
            if (!string.IsNullOrWhiteSpace(filename) && File.Exists(filename))
            {
                FileInfo fileInfo = new FileInfo(filename);

                // Sets the Hidden bit only when missing and ORs it in, so other attributes such as
                // ReadOnly are kept.
                if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    fileInfo.Attributes = fileInfo.Attributes | FileAttributes.Hidden;
                }
            }
        }

        /// <summary>
        /// Makes a given directory hidden
        /// </summary>
        /// <param name="path"></param>
        public static void MakeDirectoryHidden(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);

                if ((directoryInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    directoryInfo.Attributes = directoryInfo.Attributes | FileAttributes.Hidden;
                }
            }
        }

        /// <summary>
        /// Does nothing when the file is absent, so it is safe to call before the first autosave
        /// has run.
        /// </summary>
        private void DeleteBackupFile()
        {
            if (File.Exists(_backupFile))
                File.Delete(_backupFile);
        }

        private void ExecuteOnUIThread(Action action)
        {
            // Dispatcher.Invoke is synchronous, so the worker thread waits until the strokes are
            // written before Save's finally block closes the stream.
            Dispatcher dispatcher = Application.Current.Dispatcher;
            if (dispatcher != null)
            {
                // UI thread
                dispatcher.Invoke(action);
            }
            else
            {
                // No UI thread
                action.Invoke();
            }
        }
    }
}
