/*
 * A WPF setup wizard that builds its window from an embedded XAML resource, looks for an
 * already-installed related product, and runs extraction and installation on a worker thread while
 * showing progress. SetupWindow keeps a string state that decides what the two buttons do. Each
 * page method sets that state, the texts and the visibilities together. Engine progress and phase
 * callbacks are queued onto the window dispatcher. Program runs a single instance, guarded by a
 * named mutex, until the last window closes.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorleNix.Setup {
    /// <summary>
    /// NewerInstalled parses Version with System.Version, so it must stay a dotted numeric string.
    /// SameVersion compares ProductCode case-insensitively against the detected product's code.
    /// </summary>
    internal static class Metadata {
        internal const string Version     = "0.3.128";
        internal const string ProductCode = "{BD036E6C-CC3A-585D-8A1C-D50ACBB955B7}";
        internal const string UpgradeCode = "{5F1E8B6C-D4A7-4C23-A1B0-79E642C9F520}";
        internal const string PackageHash = "7cb9c895c60d08d4b5390dc27e65e25a8ea24e7b97773b0dd985d5908364d1a9";
    }

    /// <summary>
    /// String-taking entry points use Unicode marshalling, so paths and codes pass as UTF-16.
    /// </summary>
    internal static class Native {
        [DllImport("msi.dll", CharSet=CharSet.Unicode)] internal static extern uint MsiInstallProduct(string package, string command);
        [DllImport("msi.dll")]                          internal static extern uint MsiSetInternalUI(uint level, IntPtr window);
        /// <summary>
        /// A delegate handed to native code must stay referenced on the managed side for as long as
        /// it is registered, or the garbage collector may reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int UiHandler(IntPtr context, uint message, uint record);
        [DllImport("msi.dll")] internal static extern uint MsiSetExternalUIRecord(UiHandler callback, uint filter, IntPtr context, out IntPtr previous);
        [DllImport("msi.dll")] internal static extern int  MsiRecordGetInteger(uint record, uint field);
        [DllImport("msi.dll", CharSet=CharSet.Unicode)] internal static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder product);
        [DllImport("msi.dll", CharSet=CharSet.Unicode)] internal static extern int  MsiQueryProductState(string product);
        [DllImport("msi.dll", CharSet=CharSet.Unicode)] internal static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint length);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder path, uint capacity, uint flags);
    }

    internal sealed class SetupWindow {
        readonly Window window;
        /// <summary>
        /// The XAML must load before any Find call. The installed product must be detected before
        /// ShowReady, because every ready-page label depends on it.
        /// </summary>
        internal SetupWindow(string[] args) {
            using (var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleNix.Window"))
                window=(Window)XamlReader.Load(stream);
            primary=Find<Button>("Primary"); secondary=Find<Button>("Secondary");
            heading=Find<TextBlock>("Heading"); description=Find<TextBlock>("Description"); progressLabel=Find<TextBlock>("ProgressLabel");
            folderError=Find<TextBlock>("FolderError"); welcome=Find<FrameworkElement>("Welcome"); settings=Find<FrameworkElement>("Settings");
            progressSection=Find<FrameworkElement>("ProgressSection"); folder=Find<TextBox>("Folder"); progressFill=Find<Border>("ProgressFill");
            progressTrack=Find<Grid>("ProgressTrack");
            using (var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleNix.Brand")) {
                // OnLoad reads the whole stream inside EndInit, so the image stays valid after the
                // using block disposes the stream. Freeze makes it immutable.
                var brand=new BitmapImage(); brand.BeginInit(); brand.CacheOption=BitmapCacheOption.OnLoad; brand.StreamSource=stream; brand.EndInit(); brand.Freeze();
                Find<Image>("Brand").Source=brand;
            }
            using (var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleNix.Icon")) {
                var icon=new BitmapImage(); icon.BeginInit(); icon.CacheOption=BitmapCacheOption.OnLoad; icon.StreamSource=stream; icon.EndInit(); icon.Freeze(); window.Icon=icon;
            }
            Find<TextBlock>("VersionLabel").Text="Для Windows · версия "+Metadata.Version;
            // Default target for fresh installs. When a related product reports its folder, that
            // folder replaces the default, so updates land in place.
            installDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"NorleNix");
            installed=InstallerEngine.FindInstalled().FirstOrDefault();
            if(installed!=null && !string.IsNullOrEmpty(installed.Directory)) installDirectory=InstallerEngine.ValidateDirectory(installed.Directory);
            primary.Click+=async (sender,e)=>await PrimaryAction();
            secondary.Click+=(sender,e)=>SecondaryAction();
            Find<Button>("Close").Click+=(sender,e)=>RequestClose();
            Find<Button>("Browse").Click+=(sender,e)=>BrowseDirectory();
            // While an install runs, closing is cancelled and turned into the confirm page.
            // allowClose is set only by OpenClient.
            window.Closing+=(sender,e)=>{ if(busy && !allowClose){ e.Cancel=true; RequestClose(); } };
            window.KeyDown+=(sender,e)=>{ if(e.Key==Key.Escape){ RequestClose(); e.Handled=true; } };
            window.ContentRendered+=(sender,e)=>primary.Focus();
            Find<Image>("Brand").MouseLeftButtonDown+=(sender,e)=>{ if(Mouse.LeftButton==MouseButtonState.Pressed) window.DragMove(); };
            // Requiring OriginalSource to be the surface itself limits dragging to clicks on bare
            // background, so buttons and the text box still get their clicks.
            Find<Grid>("Surface").MouseLeftButtonDown+=(sender,e)=>{ if(e.OriginalSource==sender && Mouse.LeftButton==MouseButtonState.Pressed) window.DragMove(); };
            ShowReady();
        }
        T Find<T>(string name) where T:class => (T)window.FindName(name);
        internal void Show() => window.Show();
        readonly Button primary, secondary; readonly TextBlock heading, description, progressLabel, folderError;
        readonly FrameworkElement welcome, settings, progressSection; readonly TextBox folder;
        readonly Border progressFill; readonly Grid progressTrack;
        InstalledProduct installed; InstallerEngine engine;
        /// <summary>
        /// The state values are ready, settings, waiting, repair, progress, cancel-confirm, done,
        /// restart and error. lastProgress starts at -1 so that a first report of 0 is not dropped.
        /// </summary>
        string installDirectory; bool busy, cancelling, repair, allowClose; string state="ready"; int lastProgress=-1;
        bool SameVersion => installed!=null && installed.Code.Equals(Metadata.ProductCode,StringComparison.OrdinalIgnoreCase);
        bool NewerInstalled => installed!=null && new Version(installed.Version)>new Version(Metadata.Version);
        /// <summary>
        /// Resets to the welcome layout with both buttons visible and enabled. Callers then
        /// override the button captions or hide parts.
        /// </summary>
        void SetPage(string page,string title,string detail){
            state=page; heading.Text=title; description.Text=detail; description.Visibility=string.IsNullOrEmpty(detail)?Visibility.Collapsed:Visibility.Visible;
            welcome.Visibility=Visibility.Visible; settings.Visibility=Visibility.Collapsed; progressSection.Visibility=Visibility.Collapsed;
            primary.Visibility=Visibility.Visible; secondary.Visibility=Visibility.Visible; primary.IsEnabled=true; secondary.IsEnabled=true;
        }
        /// <summary>
        /// Example: with nothing installed, the buttons are Install and Options. With the same
        /// product code, Open and Repair. With a newer install, Open and Options. Otherwise, Update
        /// and Options.
        /// </summary>
        void ShowReady(){repair=false;SetPage("ready",installed==null?"EvbeRia для Windows":SameVersion?"EvbeRia уже установлен":NewerInstalled?"Установлена более новая версия":"Доступно обновление","");primary.Content=installed==null?"Установить":(SameVersion||NewerInstalled)?"Открыть EvbeRia":"Обновить";secondary.Content=SameVersion?"Восстановить":"Параметры";}
        /// <summary>
        /// The state checks come before the busy check, so the Continue button on the
        /// cancel-confirm page still works while the worker runs.
        /// </summary>
        async Task PrimaryAction() {
            if (state=="settings")
            {
                try { installDirectory=InstallerEngine.ValidateDirectory(folder.Text); ShowReady(); }
                catch(ArgumentException exception){ folderError.Foreground=new SolidColorBrush(Color.FromRgb(212,56,58)); folderError.Text=exception.Message; }
                return;
            }
            // This only returns to the progress page. The engine was never told to stop, so the
            // install simply keeps going.
            if (state=="cancel-confirm"){RestoreProgress();return;}
            if (state=="done"){OpenClient();return;}
            if (state=="restart"){window.Close();return;}
            if (state=="error"){ShowReady();return;}
            if (busy) return;
            // The repair page uses the state "repair", so it passes this check and installs with
            // repair set.
            if (state=="ready" && (SameVersion || NewerInstalled)){OpenClient();return;}
            if (installed==null)
            {
                // Only fresh installs check the folder. An update reuses the installed folder.
                try { InstallerEngine.ValidateFreshDirectory(installDirectory); }
                catch(ArgumentException exception){ ShowSettings(); folderError.Text=exception.Message; folderError.Foreground=new SolidColorBrush(Color.FromRgb(212,56,58)); return; }
            }
            // Pressing Continue re-enters PrimaryAction from state "waiting" and checks for the
            // running client again.
            if (IsClientRunning()){SetPage("waiting","Закройте EvbeRia","После закрытия приложения нажмите «Продолжить».");primary.Content="Продолжить";secondary.Content="Назад";return;}
            await StartInstall();
        }
        void SecondaryAction()
        {
            // The order matters: abort first, then close prompts while busy, then back and close
            // actions. Only after those does it choose repair or settings.
            if(state=="cancel-confirm"){CancelInstall();return;}
            if(busy){RequestClose();return;}
            if(state=="settings" || state=="waiting" || state=="repair"){ShowReady();return;}
            if(state=="done" || state=="restart" || state=="error"){window.Close();return;}
            if(SameVersion)
            {
                repair=true;SetPage("repair","Восстановление EvbeRia","");
                primary.Content="Восстановить";secondary.Content="Назад";
                return;
            }
            ShowSettings();
        }

        void ShowSettings()
        {
            state="settings"; welcome.Visibility=Visibility.Collapsed; settings.Visibility=Visibility.Visible;
            // An existing install locks the folder. Only fresh installs may type or browse a path.
            folder.Text=installDirectory; folderError.Text=""; folder.IsReadOnly=installed!=null; Find<Button>("Browse").IsEnabled=installed==null;
            if(installed!=null){folderError.Text="Обновление устанавливается в текущую папку EvbeRia.";}
            folderError.Foreground=new SolidColorBrush(Color.FromRgb(96,115,140)); primary.Content="Готово"; secondary.Content="Назад";
        }

        void BrowseDirectory()
        {
            try{
                string selected=FolderPicker.Choose(window, folder.Text);
                if(selected!=null){folder.Text=selected;folderError.Text="";}
            }catch{
                folderError.Foreground=new SolidColorBrush(Color.FromRgb(212,56,58));
                folderError.Text="Не удалось открыть выбор папки. Укажите путь в строке выше.";
            }
        }

        bool IsClientRunning()
        {
            string executable=Path.GetFullPath(Path.Combine(installDirectory,"NorleNix.exe"));
            // Each Process is disposed via using. Only a process whose full path matches the
            // executable in the target folder counts.
            foreach(Process process in Process.GetProcessesByName("NorleNix"))using(process)
            {
                try
                {
                    // If the module path cannot be read, the process is assumed to be running,
                    // which blocks installing rather than risking locked files.
                    string candidate=process.MainModule.FileName;
                    if(string.Equals(Path.GetFullPath(candidate),executable,StringComparison.OrdinalIgnoreCase))return true;
                }
                catch{return true;}
            }
            return false;
        }

        async Task StartInstall()
        {
            // Per-run flags are reset, and a new engine is created each time, so a cancel flag
            // from an earlier run cannot carry over.
            busy=true;cancelling=false;lastProgress=-1;engine=new InstallerEngine();
            engine.Progress=value=>Progress(value);
            engine.Phase=message=>Dispatch(()=>{ if(!cancelling)progressLabel.Text=message; });
            RestoreProgress();
            // 1602 marks cancellation. 1603 is the fallback whenever no other code gets assigned.
            const uint cancelled=1602;
            uint result=1603;
            try
            {
                // Extraction and Install run on the thread pool. Phase and Progress go through
                // Dispatch, so the worker can call them.
                result=await Task.Run(()=>
                {
                    string package=engine.ExtractPackage();
                    // Cancellation is only checked between extraction and install. A cancel
                    // requested during Install depends on the engine.
                    if(engine.CancelRequested)return cancelled;
                    engine.Phase(installed==null?"Установка…":"Обновление…");
                    return engine.Install(package,installDirectory,repair);
                });
            }
            catch(OperationCanceledException){result=cancelled;}
            catch(InvalidDataException){result=1620;}
            catch(IOException){result=112;}
            catch(UnauthorizedAccessException){result=5;}
            catch{result=1603;}
            // The await resumes on the UI thread. busy is cleared before any page change, so later
            // close requests close directly.
            busy=false;cancelling=false;
            // 0 is plain success. 3010 and 1641 also count as success but lead to the restart
            // page.
            if(result==0 || result==3010 || result==1641)
            {
                // Detection runs again so that the ready page and Open use the newly installed
                // product and its folder.
                installed=InstallerEngine.FindInstalled().FirstOrDefault();
                if(installed!=null && !string.IsNullOrEmpty(installed.Directory))installDirectory=installed.Directory;
                ShowDone(result);
            }
            else if(engine.FilesInUse)ShowError("Закройте EvbeRia и повторите установку.",result);
            else if(result==cancelled)
            {
                SetPage("error","Установка отменена","");
                primary.Content="Попробовать снова";secondary.Content="Закрыть";
            }
            else
            {
                // The codes 1620, 112 and 5 come from the exception mapping above, and 1618 comes
                // from Install. Any other code gets the generic retry text.
                string reason=result==1618?"Дождитесь завершения другой установки Windows.":
                    result==1620?"Скачайте установщик заново с downloads.example.":
                    result==112?"Проверьте свободное место на диске.":
                    result==5?"Выберите папку, в которую у вас есть доступ.":
                    "Попробуйте запустить установку ещё раз.";
                ShowError(reason,result);
            }
        }

        void RestoreProgress()
        {
            // The title is chosen by repair first, then whether anything is installed.
            SetPage("progress",repair?"Восстановление EvbeRia":installed==null?"Установка EvbeRia":"Обновление EvbeRia","");
            progressSection.Visibility=Visibility.Visible;primary.Visibility=Visibility.Collapsed;secondary.Content="Отмена";
            progressLabel.Text="Подготовка…";
        }

        /// <summary>
        /// The fill width is a percentage of the track's rendered width. For example, a 400 px
        /// track at value 25 gives 100 px. Math.Max keeps negative values at 0.
        /// </summary>
        void SetProgress(int value){progressFill.Width=Math.Max(0,progressTrack.ActualWidth*value/100);}

        void ShowDone(uint result)
        {
            // The restart page hides the secondary button, and its primary button just closes the
            // window.
            bool restart=result==3010 || result==1641;
            SetPage(restart?"restart":"done","Готово",restart?"Перезагрузите компьютер, чтобы завершить обновление.":"");
            primary.Content=restart?"Закрыть":"Открыть EvbeRia";secondary.Content="Закрыть";
            if(restart)secondary.Visibility=Visibility.Collapsed;
        }

        void ShowError(string message,uint code)
        {
            SetPage("error","Установка не завершена",message+"\nКод: "+code);
            primary.Content="Попробовать снова";secondary.Content="Закрыть";
        }

        void RequestClose()
        {
            // A second close request while a cancel is pending is ignored, so the cancel page
            // stays.
            if(!busy){window.Close();return;}
            if(cancelling)return;
            SetPage("cancel-confirm","Прервать установку?","");
            primary.Content="Продолжить";secondary.Content="Прервать";
        }

        void CancelInstall()
        {
            // The cancelling flag also stops queued progress and phase updates from overwriting
            // the cancel page.
            cancelling=true;engine.CancelRequested=true;
            SetPage("progress","Отмена установки…","Пожалуйста, подождите.");
            primary.Visibility=Visibility.Collapsed;secondary.Visibility=Visibility.Collapsed;
        }

        void OpenClient()
        {
            try{
                string executable=Path.Combine(installDirectory,"NorleNix.exe");
                if(!File.Exists(executable)){ShowError("EvbeRia не найден. Нажмите «Восстановить» на первом экране.",2);return;}
                // UseShellExecute false starts the executable directly, with its own folder as the
                // working directory.
                Process.Start(new ProcessStartInfo(executable){WorkingDirectory=installDirectory,UseShellExecute=false});
                allowClose=true;window.Close();
            }catch{ShowError("Не удалось открыть EvbeRia. Попробуйте запустить его с рабочего стола.",2);}
        }

        void Progress(int value)
        {
            // Called from the worker. Only changed values are queued, so a run of repeated 42s
            // posts a single update.
            if(value==lastProgress)return;
            lastProgress=value;
            Dispatch(()=>{ if(!cancelling)SetProgress(value); });
        }
        /// <summary>
        /// BeginInvoke queues the work without blocking the worker thread.
        /// </summary>
        void Dispatch(Action action){window.Dispatcher.BeginInvoke(action);}
    }
    internal static class Program{
        [STAThread] static void Main(string[] args){
            bool isFirstInstance;
            // A second launch in the same session exits silently. The Local prefix scopes the
            // mutex to the session.
            using(var onlyInstance=new Mutex(true,@"Local\NorleNix.Setup.{5F1E8B6C-D4A7-4C23-A1B0-79E642C9F520}",out isFirstInstance))
            {
                if(!isFirstInstance) return;
                var application=new Application();
                application.ShutdownMode=ShutdownMode.OnLastWindowClose;
                var window=new SetupWindow(args);
                window.Show();
                // Run returns after the last window closes. The mutex is released on this same
                // thread, which owns it because it was created with initial ownership.
                application.Run();
                onlyInstance.ReleaseMutex();
            }
        }
    }
}
