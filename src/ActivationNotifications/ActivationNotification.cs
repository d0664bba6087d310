/*
 * Defines a notification control whose content, commands and file details are WPF dependency
 * properties, so a style can bind to them. Callers set the product, text, command and FullPath
 * values. Setting FullPath runs a change callback that splits the path into four read-only
 * properties: file name, extension, parent folder path and last folder segment. Only that callback
 * writes those four. The constructor applies a named style from the application resources, so the
 * control relies on that resource being present when it is created.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;

namespace Quarefen.Notifications.ActivationNotifications
{
    public class ActivationNotification : CustomNotification
    {
        public ActivationNotification()
        {
            // FindResource searches the application resources and throws when the key is absent.
            // The pattern test therefore only guards against a resource of another type, and in
            // that case Style is left unchanged.
            if (Application.Current.FindResource("ActivationNotificationStyle") is Style style)
            {
                Style = style;
            }
        }

        #region Dependency properties

        /// <summary>
        /// The string properties default to string.Empty rather than null, so bound text stays
        /// blank until a caller sets a value.
        /// </summary>
        public static readonly DependencyProperty ProductNameProperty =
            DependencyProperty.Register("ProductName",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The name of the product presenting the notification.
        /// </summary>
        public string ProductName
        {
            get { return (string)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }


        /// <summary>
        /// No default value is given here, so the icon and the two command properties below start
        /// as null until they are assigned.
        /// </summary>
        public static readonly DependencyProperty ProductIconProperty =
            DependencyProperty.Register("ProductIcon",
                typeof(ImageSource),
                typeof(ActivationNotification),
                new PropertyMetadata());

        /// <summary>
        /// The icon of the product presenting the notification
        /// </summary>
        public ImageSource ProductIcon
        {
            get { return (ImageSource)GetValue(ProductIconProperty); }
            set { SetValue(ProductIconProperty, value); }
        }


        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register("Heading",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The heading of this notification
        /// </summary>
        public string Heading
        {
            get { return (string)GetValue(HeadingProperty); }
            set { SetValue(HeadingProperty, value); }
        }


        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The message of this notification
        /// </summary>
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }


        /// <summary>
        /// The change callback is what fills FileName, Extension, DirectoryPath and
        /// LastFolderPartOfDirectoryPath. WPF runs it only when the effective value changes, so
        /// assigning the same path twice does not recompute them.
        /// </summary>
        public static readonly DependencyProperty FullPathProperty =
            DependencyProperty.Register("FullPath",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty, OnFullPathChanged));

        /// <summary>
        /// The full path of a file
        /// </summary>
        public string FullPath
        {
            get { return (string)GetValue(FullPathProperty); }
            set { SetValue(FullPathProperty, value); }
        }


        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register("ButtonText",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The button text
        /// </summary>
        public string ButtonText
        {
            get { return (string)GetValue(ButtonTextProperty); }
            set { SetValue(ButtonTextProperty, value); }
        }


        public static readonly DependencyProperty OpenCommandProperty =
            DependencyProperty.Register("OpenCommand",
                typeof(ICommand),
                typeof(ActivationNotification),
                new PropertyMetadata());

        /// <summary>
        /// The open command
        /// </summary>
        public ICommand OpenCommand
        {
            get { return (ICommand)GetValue(OpenCommandProperty); }
            set { SetValue(OpenCommandProperty, value); }
        }


        public static readonly DependencyProperty OpenSettingsCommandProperty =
            DependencyProperty.Register("OpenSettingsCommand",
                typeof(ICommand),
                typeof(ActivationNotification),
                new PropertyMetadata());

        /// <summary>
        /// The open settings command
        /// </summary>
        public ICommand OpenSettingsCommand
        {
            get { return (ICommand)GetValue(OpenSettingsCommandProperty); }
            set { SetValue(OpenSettingsCommandProperty, value); }
        }



        /// <summary>
        /// A read-only registration returns a key, and SetValue with that key is the way these
        /// values get written. The private setters below use it, and only OnFullPathChanged calls
        /// those setters.
        /// </summary>
        public static readonly DependencyPropertyKey FileNamePropertyKey =
            DependencyProperty.RegisterReadOnly("FileName",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyPropertyKey ExtensionPropertyKey =
            DependencyProperty.RegisterReadOnly("Extension",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyPropertyKey DirectoryPathPropertyKey =
            DependencyProperty.RegisterReadOnly("DirectoryPath",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyPropertyKey LastFolderPartOfDirectoryPathPropertyKey =
            DependencyProperty.RegisterReadOnly("LastFolderPartOfDirectoryPath",
                typeof(string),
                typeof(ActivationNotification),
                new PropertyMetadata(string.Empty));


        /// <summary>
        /// The identifiers taken from the keys let GetValue and bindings read the read-only
        /// properties; SetValue through these identifiers is rejected for read-only properties.
        /// </summary>
        public static readonly DependencyProperty FileNameProperty = FileNamePropertyKey.DependencyProperty;
        public static readonly DependencyProperty ExtensionProperty = ExtensionPropertyKey.DependencyProperty;
        public static readonly DependencyProperty DirectoryPathProperty = DirectoryPathPropertyKey.DependencyProperty;
        public static readonly DependencyProperty LastFolderPartOfDirectoryPathProperty = LastFolderPartOfDirectoryPathPropertyKey.DependencyProperty;


        /// <summary>
        /// The name of the file
        /// </summary>
        public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            private set { SetValue(FileNamePropertyKey, value); }
        }

        /// <summary>
        /// The extension of the file
        /// </summary>
        public string Extension
        {
            get { return (string)GetValue(ExtensionProperty); }
            private set { SetValue(ExtensionPropertyKey, value); }
        }

        /// <summary>
        /// The location of the folder containing the file
        /// </summary>
        public string DirectoryPath
        {
            get { return (string)GetValue(DirectoryPathProperty); }
            private set { SetValue(DirectoryPathPropertyKey, value); }
        }

        /// <summary>
        /// The last part of the folder containing the file.
        /// </summary>
        public string LastFolderPartOfDirectoryPath
        {
            get { return (string)GetValue(LastFolderPartOfDirectoryPathProperty); }
            private set { SetValue(LastFolderPartOfDirectoryPathPropertyKey, value); }
        }

        #endregion Dependency properties


        /// <summary>
        /// Recomputes all four derived values from the new path. A null or empty path skips the
        /// whole block, so nothing is written in that case.
        /// </summary>
        static void OnFullPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ActivationNotification notification && !string.IsNullOrEmpty(notification.FullPath))
            {
                // Example: for C:\Docs\Work\report.docx, Extension becomes ".docx" with its
                // leading dot and FileName becomes "report".
                notification.Extension = Path.GetExtension(notification.FullPath);                

                notification.FileName = Path.GetFileNameWithoutExtension(notification.FullPath);


                // For the same example this yields C:\Docs\Work, the folder that holds the file.
                var directoryPath = Path.GetDirectoryName(notification.FullPath);
                
                // Splits at the last backslash. For C:\Docs\Work, LastIndexOf gives 7, so
                // DirectoryPath becomes C:\Docs and LastFolderPartOfDirectoryPath becomes \Work
                // with the separator kept. With no backslash, LastIndexOf returns -1 and Math.Max
                // lifts it to 0, so DirectoryPath is empty and the whole folder string goes to the
                // last part.
                int index = Math.Max(directoryPath.LastIndexOf("\\"), 0);
                notification.DirectoryPath = directoryPath.Substring (0, index);
                notification.LastFolderPartOfDirectoryPath = directoryPath.Substring(index);
            }
        }
    }
}
