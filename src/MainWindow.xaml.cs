/*
 * Window logic for a batch tool over image files. Users drop images or folders onto a file list.
 * They build a grid of EXIF rules by hand, by dropping an image to copy its properties, or by
 * loading a .ewc text file. Run snapshots the enabled rules and the file list and hands them to
 * one worker thread. The worker passes each file to ExifFormater.formatImageExif and posts
 * progress and errors back through the Dispatcher. _runThread, guarded by _lockThread, marks an
 * active run. The path of the last saved or loaded config is kept in the current user's registry
 * and reloaded at startup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

using System.Linq;
using Microsoft.Win32;
using System.Threading;

using System.Windows;
using System.Windows.Controls;

namespace ExifWork
{
    /// <summary>
    /// Wraps one file path. Equality compares paths case-sensitively, while GetHashCode lowercases
    /// first. Paths that differ only in case are unequal but hash alike. AddFile relies on Equals
    /// to skip duplicates.
    /// </summary>
    public class TargetFile : IEqualityComparer<TargetFile>
    {
        private string _filePath;

        public string filePath { get { return _filePath; } }
        public string fileName { get { return Path.GetFileName(filePath); } }

        public TargetFile(string filePath)
        {
            this._filePath = filePath;
        }

        /// <summary>
        /// Both operands must be non-null, since filePath is read from each.
        /// </summary>
        public static bool operator ==(TargetFile f1, TargetFile f2)
        {
            return (f1.filePath == f2.filePath);
        }
        public static bool operator !=(TargetFile f1, TargetFile f2)
        {
            return (f1.filePath != f2.filePath);
        }
        /// <summary>
        /// Matches only objects whose runtime type is exactly TargetFile, then compares the paths
        /// ordinally. The argument must be non-null.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o.GetType() != typeof(TargetFile))
                return false;
            return (((TargetFile)o).filePath.Equals(this.filePath));
        }
        public override int GetHashCode()
        {
            return filePath.ToLower().GetHashCode();
        }
        /// <summary>
        /// object.Equals tolerates null paths but not null arguments.
        /// </summary>
        public bool Equals(TargetFile x, TargetFile y)
        {
            return (object.Equals(x.filePath, y.filePath));
        }
        public int GetHashCode(TargetFile obj)
        {
            return obj.GetHashCode();
        }
    }


    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the worker thread of the current run, or null when idle. The worker checks it
        /// after each file and stops once it is null. Run, Stop and the worker's exit change it
        /// under _lockThread.
        /// </summary>
        Thread _runThread = null;
        /// <summary>
        /// Extensions are stored lowercase and without the dot, matching how AddFile and
        /// ExifFormatView_Drop normalize them.
        /// </summary>
        static string[] supportedExtensions = new string[] { "jpeg", "jpg", "gif", "png", "bmp" };
        string lastConfigFilePath = null;

        public ObservableCollection<TargetFile> filePathCollection { get { return this._filePathCollection; } }

        private ObservableCollection<TargetFile> _filePathCollection = new ObservableCollection<TargetFile>(); 

        readonly object _lockThread = new object();

        /// <summary>
        /// These three are snapshots filled by buttonRun_Click before the thread starts, and read
        /// by the worker.
        /// </summary>
        Dictionary<int, ExifFormatEntry> formatInfo;
        List<TargetFile> targetFileList;
        bool removeUnappointed;

        /// <summary>
        /// Falls back to default.ewc in the current directory when the registry has no path. The
        /// file is loaded only if it exists, and a successful load writes its path back to the
        /// registry.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            lastConfigFilePath = GetLastConfigFilePathFromRegistry();
            if (lastConfigFilePath == null)
                lastConfigFilePath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + "default.ewc";

            if (File.Exists(lastConfigFilePath))
                LoadFormatConfig(lastConfigFilePath);
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread. The worker reaches it through the
        /// Dispatcher, and Stop calls it directly.
        /// </summary>
        private void OnThreadEnd()
        {
            runProgressBar.Value = 0;
            buttonRun.IsEnabled = true;
            buttonStop.IsEnabled = false;
        }

        /// <summary>
        /// Runs on the worker thread. cnt is declared outside the loop, so each posted progress
        /// callback reads its value when it runs, not when it was posted.
        /// </summary>
        public void ThreadRunFormatting()
        {
            int cnt = 0;
            foreach (TargetFile targetFile in targetFileList)
            {
                cnt++;
                try
                {
                    ExifFormater.formatImageExif(targetFile.filePath, formatInfo, removeUnappointed);
                }
                catch
                {
                    // A file that cannot be rewritten, e.g. a read-only one, is reported and the run goes on.
                    string failedPath = targetFile.filePath;
                    // BeginInvoke does not block the worker, so failures in several files queue up
                    // as separate message boxes.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate(Object obj)
                        {
                            System.Windows.MessageBox.Show("저장 중에 알 수 없는 오류가 발생하였습니다.[" + failedPath + "]", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Error);
                        }, null);
                }
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate(Object obj)
                    {
                        runProgressBar.Value = cnt;
                    }, null);
                // Stop sets the field to null, so the file in progress finishes before the loop
                // exits. This read is not under the lock.
                if (_runThread == null) break;
            }

            // Posted even after Stop, which also calls OnThreadEnd itself. The second call sets
            // the same values.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (SendOrPostCallback)delegate(Object obj)
            {
                OnThreadEnd();
            }, null);
            // The field is cleared only if it still refers to this thread, so the worker never
            // erases a thread it does not own.
            lock (_lockThread)
            {
                if (Thread.CurrentThread == _runThread)
                    _runThread = null;
            }
        }

        /// <summary>
        /// The thread is created inside the lock so a second click sees a run in progress. It is
        /// started only after the snapshots below are built, because the worker reads them at once.
        /// </summary>
        private void buttonRun_Click(object sender, RoutedEventArgs e)
        {
            lock (_lockThread)
            {
                if (_runThread != null)
                {
                    // Already Runned
                    return;
                }

                _runThread = new Thread(ThreadRunFormatting);
            }

            buttonRun.IsEnabled = false;

            // Variable initialize
            formatInfo = new Dictionary<int,ExifFormatEntry>();
            targetFileList = new List<TargetFile>();
            
            removeUnappointed = checkBox_RemoveAll.IsChecked == true;
            // Only enabled rules are copied, each with its value array cloned, so grid edits
            // during the run do not reach the worker. Of two enabled rules with the same exifId,
            // the later one is kept.
            foreach (ExifFormatEntry entry in ExifFormatView.exifFormatModel.formatCollection)
            {
                if(entry.isEnabled)
                    formatInfo[entry.exifId] = new ExifFormatEntry(entry.isEnabled, entry.method, entry.exifId, entry.exifType, (byte[])entry.exifValue.Clone());
            }
            // Copies into new objects, so removing files from the list during a run does not
            // change the worker's list.
            foreach (TargetFile targetFile in filePathCollection)
            {
                targetFileList.Add(new TargetFile(targetFile.filePath));
            }

            runProgressBar.Value = 0;
            runProgressBar.Minimum = 0;
            // The maximum is the file count, so the bar tracks cnt. With 4 files, the bar stands
            // at 2 of 4 after the second file.
            runProgressBar.Maximum = targetFileList.Count;
            _runThread.Start();
            buttonStop.IsEnabled = true;
        }

        /// <summary>
        /// Takes the thread only while its state is exactly Running; in any other state the click
        /// does nothing. Join blocks the UI thread until the current file is done. Meanwhile the
        /// worker's posted callbacks wait in the Dispatcher queue.
        /// </summary>
        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            Thread tmpThread = null;
            lock (_lockThread)
            {
                if (_runThread != null)
                {
                    // If running, stop it.
                    if (_runThread.ThreadState == ThreadState.Running)
                    {
                        tmpThread = _runThread;
                        _runThread = null;
                    }
                }
            }
            if (tmpThread != null)
            {
                tmpThread.Join();
                OnThreadEnd();
            }
        }

        private void FileListView_Drop(object sender, DragEventArgs e)
        {
            string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Data that is no file list, such as text, gives null.
            if (filenames == null) return;
            foreach (string filename in filenames)
            {
                AddFile(filename);
            }
        }
        /// <summary>
        /// Folders are walked recursively, subfolders before their own files. A file must pass the
        /// header check and then the extension check. For example, "a.JPG" normalizes to "jpg" and
        /// passes. Duplicates are skipped through TargetFile.Equals, which is case-sensitive.
        /// </summary>
        private void AddFile(string filePath)
        {
            if (Directory.Exists(filePath))
            {
                foreach (string dirPath in Directory.GetDirectories(filePath))
                {
                    AddFile(dirPath);
                }
                foreach (string childFilePath in Directory.GetFiles(filePath))
                {
                    AddFile(childFilePath);
                }
                return;
            }
            if (!isValidImage(filePath))
                return;
            if (!supportedExtensions.Contains(Path.GetExtension(filePath).ToLower().TrimStart('.')))
                return;
            TargetFile targetFile = new TargetFile(filePath);
            if (!_filePathCollection.Contains(targetFile))
                _filePathCollection.Add(targetFile);
        }


        /// <summary>
        /// Opens a read stream, which the Stream overload closes on both of its return paths.
        /// </summary>
        private static bool isValidImage(string filePath)
        {
            return (File.Exists(filePath) && isValidImage(new FileStream(filePath, FileMode.Open, FileAccess.Read)));
        }

        /// <summary>
        /// Compares only the overlap of the two arrays. With a 4-byte header and signatures of 2 to
        /// 4 bytes, each signature is checked in full. A header FF D8 FF E0 against FF D8 gives
        /// true.
        /// </summary>
        private static bool CompareBytes(byte[] b1, byte[] b2)
        {
            for (int i = 0; i < b1.Length && i < b2.Length; i++)
                if (b1[i] != b2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Reads up to 4 bytes. For a file shorter than 4 bytes, the unread header bytes stay zero.
        /// Any one matching signature makes the file valid. An empty stream is rejected without
        /// reading.
        /// </summary>
        private static bool isValidImage(Stream imageStream)
        {
            if (imageStream.Length > 0)
            {
                byte[] header = new byte[4];
                // check start of file for valid headers
                byte[][] expectedHeaders = new byte[][] {
                    new byte[]{0xFF, 0xD8},             /* JPEG */
                    Encoding.UTF8.GetBytes("BM"),       /* BMP */
                    Encoding.UTF8.GetBytes("GIF"),      /* GIF */
                    new byte[]{137, 80, 78, 71}         /* PNG */
                };
                imageStream.Read(header, 0, header.Length);
                bool validHeader = expectedHeaders.Count(expected => CompareBytes(header, expected)) > 0;
                if (validHeader)
                {
                    imageStream.Close();
                    return true;
                }
            }
            imageStream.Close();
            return false;
        }

        private void buttonRemoveAllFile_Click(object sender, RoutedEventArgs e)
        {
            _filePathCollection.Clear();
        }

        private void buttonRemoveSelectedFile_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, because removing items changes SelectedItems during
            // enumeration.
            List<TargetFile> selectedFiles = new List<TargetFile>(FileListView.SelectedItems.OfType<TargetFile>());
            foreach (TargetFile item in selectedFiles)
            {
                _filePathCollection.Remove(item);
            }
        }

        private void buttonRemoveAllEntry_Click(object sender, RoutedEventArgs e)
        {
            ExifFormatView.exifFormatModel.formatCollection.Clear();
        }

        private void buttonRemoveSelectedEntry_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied for the same reason as in buttonRemoveSelectedFile_Click.
            List<ExifFormatEntry> selectedEntries = new List<ExifFormatEntry>(ExifFormatView.ExifFormatList.SelectedItems.OfType<ExifFormatEntry>());
            foreach (ExifFormatEntry item in selectedEntries)
            {
                ExifFormatView.exifFormatModel.formatCollection.Remove(item);
            }
        }

        private void buttonAddItem_Click(object sender, RoutedEventArgs e)
        {
            ExifFormatView.exifFormatModel.formatCollection.Add(new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.KEEP, 0));
        }

        /// <summary>
        /// Only the first dropped file is used. ".ewc" is matched case-sensitively, while image
        /// extensions are lowercased first. An image that fails to load is ignored silently. Each
        /// of its properties is appended as an enabled KEEP rule, alongside the existing rules.
        /// </summary>
        public void ExifFormatView_Drop(object sender, DragEventArgs e)
        {
            string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
            if ((filenames != null) && (filenames.Length > 0) && (File.Exists(filenames[0])))
            {
                string filename = filenames[0];
                if (Path.GetExtension(filename) == ".ewc")
                    LoadFormatConfig(filename);
                else if (supportedExtensions.Contains(Path.GetExtension(filename).ToLower().TrimStart('.')))
                {
                    System.Drawing.Image image = null;
                    try
                    {
                        image = System.Drawing.Image.FromFile(filename);
                    }
                    catch { }
                    if (image != null)
                    {
                        PropertyItem[] items = image.PropertyItems;
                        foreach (PropertyItem pItem in items)
                        {
                            // A zero-length property gives a null Value, kept as an empty value.
                            ExifFormatEntry entry = new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.KEEP, pItem.Id, pItem.Type, pItem.Value ?? new byte[0]);
                            ExifFormatView.exifFormatModel.formatCollection.Add(entry);
                        }
                        // Disposing releases the file, which Image.FromFile keeps open while the
                        // image lives.
                        image.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates HKEY_CURRENT_USER\Software\ExifWork\Config. The in-memory
        /// path is updated after the registry write.
        /// </summary>
        public void SetLastConfigFilePath(string filePath)
        {
            RegistryKey regKey = Registry.CurrentUser;
            regKey = regKey.CreateSubKey(@"Software\ExifWork\Config", RegistryKeyPermissionCheck.ReadWriteSubTree);
            regKey.SetValue("LastConfigFilePath", filePath);
            regKey.Close();
            lastConfigFilePath = filePath;
        }

        /// <summary>
        /// Because CreateSubKey is used, the key exists after this call. GetValue returns null when
        /// the value was never saved, and the constructor then falls back to default.ewc.
        /// </summary>
        public string GetLastConfigFilePathFromRegistry()
        {
            RegistryKey regKey = Registry.CurrentUser;
            regKey = regKey.CreateSubKey(@"Software\ExifWork\Config", RegistryKeyPermissionCheck.ReadSubTree);
            string filePath = (string)regKey.GetValue("LastConfigFilePath");
            regKey.Close();
            return filePath;
        }

        /// <summary>
        /// Writes a first line remove_unassigned=true or false, then one line per rule: enabled,
        /// method number, exifId, exifType, and hex bytes. A rule with id 271, type 2 and bytes
        /// 0x41 0x42 0x00 gives "true,&lt;method&gt;,271,2,41-42-00". An empty value leaves the
        /// last field empty, which LoadFormatConfig reads back as empty.
        /// </summary>
        public void SaveFormatConfig(string fileName)
        {
            if (File.Exists(fileName))
                File.Delete(fileName);
            StreamWriter writer = new StreamWriter(fileName, false);
            if (writer == null)
            {
                System.Windows.MessageBox.Show("파일을 열지 못했습니다.", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                writer.WriteLine("remove_unassigned=" + (checkBox_RemoveAll.IsChecked == true ? "true" : "false"));

                foreach (ExifFormatEntry entry in ExifFormatView.exifFormatModel.formatCollection)
                {
                    string entryLine = string.Format("{0},{1},{2},{3},{4}",
                        (entry.isEnabled ? "true" : "false"), (int)entry.method, entry.exifId, entry.exifType, BitConverter.ToString(entry.exifValue));
                    writer.WriteLine(entryLine);
                }
                writer.Close();
                // The registry is updated only after the whole file was written.
                SetLastConfigFilePath(fileName);
                System.Windows.MessageBox.Show("저장되었습니다.", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
                // Close flushes again and may fail the same way, e.g. on a full disk.
                try { writer.Close(); } catch { }
                System.Windows.MessageBox.Show("저장 중에 알 수 없는 오류가 발생하였습니다.", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return;
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.InitialDirectory = Environment.CurrentDirectory;
            // Starting from the last path lets a save overwrite the current config by default.
            dialog.FileName = lastConfigFilePath;
            dialog.DefaultExt = ".ewc";
            dialog.Filter = "Exif-Work Configs (.ewc)|*.ewc";
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                SaveFormatConfig(dialog.FileName);
            }
        }

        /// <summary>
        /// The StreamReader is opened before the try, so a failure to open goes to the caller
        /// instead of showing a message. An empty file makes line null, and Split then throws; the
        /// catch reports that as a bad format.
        /// </summary>
        public bool LoadFormatConfig(string fileName)
        {
            StreamReader reader = new StreamReader(fileName);
            if (reader == null)
            {
                System.Windows.MessageBox.Show("파일을 열지 못했습니다.[" + fileName + "]", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            try
            {
                List<ExifFormatEntry> tmpEntryList = new List<ExifFormatEntry>();
                String line;
                int lineNo = 1;
                line = reader.ReadLine();
                // The header line is optional. If the first line does not start with
                // remove_unassigned, it is parsed as a rule. Convert.ToBoolean accepts "true" or
                // "false" in any case.
                string[] headerSplits = line.Split('=');
                if (headerSplits[0] == "remove_unassigned")
                {
                    checkBox_RemoveAll.IsChecked = Convert.ToBoolean(headerSplits[1]);
                    line = reader.ReadLine();
                    lineNo++;
                }
                while (line != null)
                {
                    String[] splits = line.Split(',');
                    // A rule needs exactly five fields. lineNo counts from 1 and includes the
                    // header, so the message points at the file's own line.
                    if (splits.Length != 5)
                    {
                        System.Windows.MessageBox.Show("잘못된 파일 형식입니다.[" + fileName + ":" + lineNo + "]", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    bool isEnabled = Convert.ToBoolean(splits[0]);
                    ExifFormatEntry.FormatMethod method = (ExifFormatEntry.FormatMethod)Convert.ToInt32(splits[1]);
                    int exifId = Convert.ToInt32(splits[2]);
                    short exifType = Convert.ToInt16(splits[3]);
                    // Accepts '-' or space between bytes, e.g. "41-42-00" gives 0x41, 0x42, 0x00.
                    // An empty field is an empty value.
                    string[] hexs = splits[4].Split(new char[]{'-', ' '}, StringSplitOptions.RemoveEmptyEntries);
                    byte[] exifValue = new byte[hexs.Length];
                    int i = 0;
                    foreach (string hex in hexs)
                        exifValue[i++] = Convert.ToByte(hex, 16);
                    var entry = new ExifFormatEntry(isEnabled, method, exifId, exifType, exifValue);
                    tmpEntryList.Add(entry);
                    line = reader.ReadLine();
                    lineNo++;
                }
                reader.Close();
                // The grid is replaced only after every line has parsed, so a bad file leaves the
                // existing rules untouched. The check box may already have changed from the header
                // line.
                ExifFormatView.exifFormatModel.formatCollection.Clear();
                foreach (ExifFormatEntry entry in tmpEntryList)
                    ExifFormatView.exifFormatModel.formatCollection.Add(entry);
                // Recording the path makes the next startup load this file.
                SetLastConfigFilePath(fileName);
                return true;
            }
            catch
            {
                System.Windows.MessageBox.Show("잘못된 파일 형식입니다.[" + fileName + "]", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                reader.Close();
            }
        }

        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.FileName = lastConfigFilePath;
            dialog.DefaultExt = ".ewc";
            dialog.Filter = "Exif-Work Configs (.ewc)|*.ewc";
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                // The success message appears only on true; LoadFormatConfig shows its own error
                // messages.
                if (LoadFormatConfig(dialog.FileName))
                {
                    System.Windows.MessageBox.Show("읽어왔습니다.", "Exif-Work", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }
}
