/*
 * A WPF notification control that shows a received file's path in parts. Setting FullPath runs a
 * change callback that splits the path into extension, bare file name, parent directory and last
 * folder. It writes these to four read-only dependency properties that bindings can watch but only
 * this class can set. OpenCommand and OpenSettingsCommand are plain bindable commands with no
 * default value. The constructor tags the control for UI automation and applies a style found in
 * application resources.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;

namespace Quarefen.Notifications
{
    public class ReceivedFilesNotification : CustomNotification
    {
        public string FullPath
        {
            get => (string)GetValue(FullPathProperty);
            set => SetValue(FullPathProperty, value);
        }

        public string Extension
        {
            get => (string)GetValue(ExtensionProperty);
            // Writes go through the registration key because the property is read-only. FileName,
            // DirectoryPath and LastFolderPartOfDirectoryPath follow the same pattern.
            private set => SetValue(ExtensionPropertyKey, value);
        }

        public ICommand OpenSettingsCommand
        {
            get => (ICommand)GetValue(OpenSettingsCommandProperty);
            set => SetValue(OpenSettingsCommandProperty, value);
        }

        public ICommand OpenCommand
        {
            get => (ICommand)GetValue(OpenCommandProperty);
            set => SetValue(OpenCommandProperty, value);
        }

        public string FileName
        {
            get => (string)GetValue(FileNameProperty);
            private set => SetValue(FileNamePropertyKey, value);
        }

        public string DirectoryPath
        {
            get => (string)GetValue(DirectoryPathProperty);
            private set => SetValue(DirectoryPathPropertyKey, value);
        }

        public string LastFolderPartOfDirectoryPath
        {
            get => (string)GetValue(LastFolderPartOfDirectoryPathProperty);
            private set => SetValue(LastFolderPartOfDirectoryPathPropertyKey, value);
        }

        /// <summary>
        /// The default is an empty string, and the callback runs only when the value actually
        /// changes. Until a path is assigned, the derived properties keep their own empty defaults.
        /// </summary>
        public static readonly DependencyProperty FullPathProperty = DependencyProperty.Register(nameof(FullPath), typeof(string), typeof(ReceivedFilesNotification),
                new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnFullPathChanged)));

        static void OnFullPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ReceivedFilesNotification receivedFilesNotification)
            {
                // For "C:\Data\Inbox\report.pdf" this gives Extension ".pdf" and FileName
                // "report".
                receivedFilesNotification.Extension = Path.GetExtension(receivedFilesNotification.FullPath);
                receivedFilesNotification.FileName = Path.GetFileNameWithoutExtension(receivedFilesNotification.FullPath);
                // A null directory, as for a root path such as "C:\", becomes an empty string so
                // the string calls below have something to work on.
                string dirPath = Path.GetDirectoryName(receivedFilesNotification.FullPath) ?? string.Empty;
                // The split looks only for backslash. With no backslash, LastIndexOf returns -1
                // and Max lifts it to 0, so DirectoryPath becomes empty and the whole directory
                // goes to the last-folder part.
                var lastSeparatorIndex = Math.Max(dirPath.LastIndexOf(@"\"), 0);
                receivedFilesNotification.DirectoryPath = dirPath.Substring(0, lastSeparatorIndex);
                // The separator stays in the second half: "C:\Data\Inbox" gives DirectoryPath
                // "C:\Data" and LastFolderPartOfDirectoryPath "\Inbox".
                receivedFilesNotification.LastFolderPartOfDirectoryPath = dirPath.Substring(lastSeparatorIndex);
            }
        }

        //FileName
        public static readonly DependencyPropertyKey FileNamePropertyKey = DependencyProperty.RegisterReadOnly(nameof(FileName), typeof(string), typeof(ReceivedFilesNotification),
            new PropertyMetadata(string.Empty));

        /// <summary>
        /// This is the public read-only handle used by bindings and GetValue; setting the value
        /// needs the key above.
        /// </summary>
        public static readonly DependencyProperty FileNameProperty = FileNamePropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey DirectoryPathPropertyKey = DependencyProperty.RegisterReadOnly(nameof(DirectoryPath), typeof(string), typeof(ReceivedFilesNotification),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DirectoryPathProperty = DirectoryPathPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey LastFolderPartOfDirectoryPathPropertyKey = DependencyProperty.RegisterReadOnly(nameof(LastFolderPartOfDirectoryPath), typeof(string), typeof(ReceivedFilesNotification),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LastFolderPartOfDirectoryPathProperty = LastFolderPartOfDirectoryPathPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey ExtensionPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Extension), typeof(string), typeof(ReceivedFilesNotification),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ExtensionProperty = ExtensionPropertyKey.DependencyProperty;

        //OpenCommand
        public static readonly DependencyProperty OpenCommandProperty = DependencyProperty.Register(nameof(OpenCommand), typeof(ICommand), typeof(ReceivedFilesNotification),
            new PropertyMetadata(null));

        //OpenSettingsCommand
        public static readonly DependencyProperty OpenSettingsCommandProperty = DependencyProperty.Register(nameof(OpenSettingsCommand), typeof(ICommand), typeof(ReceivedFilesNotification),
            new PropertyMetadata(null));

        public ReceivedFilesNotification()
        {
            AutomationProperties.SetAutomationId(this, "DownloadNotificationBanderol");
            // FindResource throws when the key is not found at all, so the null check below only
            // catches a resource that exists but is not a Style.
            Style receivedFilesNotificationStyle = Application.Current.FindResource("ReceivedFilesNotificationStyle") as Style;

            if (receivedFilesNotificationStyle != null)
            {
                Style = receivedFilesNotificationStyle;
            }
        }

    }
}
