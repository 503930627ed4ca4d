using System;
using System.Collections.Generic;

namespace ValleTra.Abstractions.Dialogs
{
    /// <summary>
    /// Filter for file dialog
    /// </summary>
    public record FileFilter
    {
        /// <summary>
        /// Creates a filter for file dialog
        /// </summary>
        /// <param name="name">File Type name. Example: PDF</param>
        /// <param name="fileType">File Type. Example: *.pdf or .pdf</param>
        public FileFilter(string name, string fileType)
        {
            // Neither value is checked or normalised here. Both the "*.pdf" and ".pdf" forms from
            // the parameter notes are kept exactly as given, and a null or empty name or type is
            // accepted.
            Name = name;
            // The setters are private, so nothing outside this record can change a filter after
            // construction. Because it is a record, two filters with the same name and file type
            // compare equal, so duplicates in a filter list can be found by equality.
            FileType = fileType;
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// File Type
        /// </summary>
        public string FileType { get; private set; }
    }

    /// <summary>
    /// Base options to customize all sorts of file dialogs
    /// </summary>
    public abstract class FileDialogOptions
    {
        /// <summary>
        /// Dialog Title
        /// </summary>
        public string? Title { get; set; }
        /// <summary>
        /// Start Directory
        /// </summary>
        public string? StartLocation { get; set; }
    }

    /// <summary>
    /// Options to customize the dialog with a filter
    /// </summary>
    public abstract class FilterFileDialogOptions : FileDialogOptions
    {
        /// <summary>
        /// Filter Dialog content 
        /// </summary>
        public IEnumerable<FileFilter> Filter { get; set; } = [];
    }

    /// <summary>
    /// Options for showing a dialog to open a File and select 1 or more of them.
    /// </summary>
    /// <seealso cref="ValleTra.Abstractions.Dialogs.FileDialogOptions" />
    public class OpenFileDialogOptions : FilterFileDialogOptions
    {
        /// <summary>
        /// Defines if the Dialog should allow Multiple Selection
        /// </summary>
        public bool AllowMultiple { get; set; }
    }

    /// <summary>
    /// Options for showing a dialog to enter a File name and a Directory to save this file in.
    /// </summary>
    public class SaveFileDialogOptions : FilterFileDialogOptions
    {
        /// <summary>
        /// Start configuration of File name
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// DefaultExt
        /// </summary>
        public string DefaultExtension { get; set; }
        /// <summary>
        /// Show, if Dialog User tries to overwrite existing file
        /// </summary>
        public bool ShowOverwritePrompt { get; set; }
    }

    /// <summary>
    /// Options for showing a dialog to select an Directory.
    /// </summary>
    public class OpenFolderDialogOptions : FileDialogOptions
    {
        /// <summary>
        /// Defines if the Dialog should allow Multiple Selection
        /// </summary>
        public bool AllowMultiple { get; set; }
    }
}
