using System;
using System.Text;
using System.IO;
using System.Collections.Specialized;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine
{
    /// <summary>
    /// Represents a file on disk for writing script.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when attempting to write to the file if no file
    /// has been specified.</exception>
    internal class FileSink : IConfigurationSink, IDisposable
    {
        #region Private fields

        /// <summary>
        /// This is set by Dispose and checked before every public operation.
        /// </summary>
        private bool _Disposed = false; // Has Dispose been called
        private string _ScriptFile;     // FQ name of output file
        private StreamWriter _OutputStream; // Output stream
        /// <summary>
        /// This stays null until PreApply is called. In that case Initialize writes no pre-work
        /// block.
        /// </summary>
        private StringBuilder _PreApply; // The pre-work to apply at the start of the script

        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FileSink()
            : this("")
        {
        }

        /// <summary>
        /// Creates a new FileSink object pointing to the specified output file.
        /// </summary>
        /// <param name="ScriptFile">The file to write to.</param>
        public FileSink(string ScriptFile)
        {
            _ScriptFile = ScriptFile;
        }

        /// <summary>
        /// The name (FQ) of the file being written to.
        /// </summary>
        public string ScriptFile
        {
            get { return _ScriptFile; }
            set { _ScriptFile = value; }
        }

        /// <summary>
        /// Public readable flag indicating if FileSink has been disposed.
        /// </summary>
        public bool Disposed
        {
            get { return _Disposed; }
        }

        /// <summary>
        /// Writes the pre-work to the script file.
        /// </summary>
        private void ApplyPreWork()
        {
            if (_PreApply != null)
            {
                // All pre-work is written as one batch ended by GO, so it runs before, and apart
                // from, any statement written later.
                _OutputStream.WriteLine(_PreApply.ToString());
                _OutputStream.WriteLine("GO");
                _OutputStream.WriteLine();
            }
        }

        /// <summary>
        /// Public readable flag indicating if FileSink has been successfully opened a file.
        /// </summary>
        public bool Initialized
        {
            get { return !(_OutputStream == null); }
        }

        /// <summary>
        /// Opens the destination file for writing.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown when FileSink is disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when no output file has been specified.</exception>
        /// <exception cref="ArgumentException">Thrown when FileSink.ScriptFile is not a valid file name.</exception>
        public void Initialize()
        {
            if (Disposed)
            {
                throw DisposedException("LabelConfigurationEngine.FileSink.Initialize");
            }

            // Both null and "" are rejected, and the default constructor leaves "", so ScriptFile
            // must be set before this call.
            if (String.IsNullOrEmpty(_ScriptFile))
            {
                throw new InvalidOperationException("ScriptFile must be specified before calling FileSink.Initialize");
            }

            // GetFileName returns empty for a path ending in a directory separator, such as
            // "C:\out\".
            if (String.IsNullOrEmpty(Path.GetFileName(_ScriptFile)))
            {
                throw new ArgumentException("The specified output file is missing a filename. ScriptFile must be a fully qualified file name.");
            }

            // A bare name such as "out.sql" has an empty directory part and is rejected, so
            // relative names in the current directory are not accepted.
            if (String.IsNullOrEmpty(Path.GetDirectoryName(_ScriptFile)))
            {
                throw new ArgumentException("The specified output file is missing a path. ScriptFile must be a fully qualified file name.");
            }

            if (!Directory.Exists(Path.GetDirectoryName(_ScriptFile)))
            {
                throw new ArgumentException("The specified directory does not exist: " + Path.GetDirectoryName(_ScriptFile));
            }

            // CreateText overwrites any existing file at this path.
            _OutputStream = File.CreateText(_ScriptFile);
            // Pre-work is written only here, so PreApply calls made after Initialize never reach
            // the file.
            ApplyPreWork();
        }

        /// <summary>
        /// Writes annotation information, such as comments, to the script file.
        /// </summary>
        /// <param name="Info">The comment to write.</param>
        public void Annotate(string Info)
        {
            if (Disposed)
            {
                throw DisposedException("LabelConfigurationEngine.FileSink.Annotate");
            }

            if (!Initialized)
            {
                throw NotInitializedException("LabelConfigurationEngine.FileSink.Annotate");
            }

            // Annotations are written as given, with no GO. The caller must supply text that is
            // valid in the script, such as "--" comments.
            _OutputStream.WriteLine(Info);
        }

        /// <summary>
        /// Adds a statement to run as a pre-requisite to the script.
        /// </summary>
        /// <param name="SQL">The SQL to apply in the pre-work.</param>
        /// <remarks>
        /// Pre-work is done before any other script actions. Statements in the pre-work
        /// are not part of any explicit transaction, and will run once, regardless of
        /// any transaction operations in the rest of the script.  This is used to
        /// supply USE and SET commands required by the script rather than the script
        /// itself.
        /// </remarks>
        public void PreApply(string SQL)
        {
            if (Disposed)
            {
                throw DisposedException("LabelConfigurationEngine.FileSink.PreApply");
            }

            // Pre-work can be queued before Initialize, because this only appends to memory and
            // does not need the stream.
            if (_PreApply == null)
            {
                _PreApply = new StringBuilder();
            }

            _PreApply.AppendLine(SQL);
        }

        /// <summary>
        /// Adds a sequence of statements to run as a pre-requisite to the script.
        /// </summary>
        /// <param name="SQL">The SQL to apply in the pre-work.</param>
        /// <remarks>
        /// Pre-work is done before any other script actions. Statements in the pre-work
        /// are not part of any explicit transaction, and will run once, regardless of
        /// any transaction operations in the rest of the script.  This is used to
        /// supply USE and SET commands required by the script rather than the script
        /// itself.
        /// </remarks>
        public void PreApply(StringCollection SQL)
        {
            foreach (string Stmt in SQL)
            {
                PreApply(Stmt);
            }
        }

        /// <summary>
        /// Writes a statement to the script file.
        /// </summary>
        /// <param name="SQL">The statement to write.</param>
        public void Apply(string SQL)
        {
            if (Disposed)
            {
                throw DisposedException("LabelConfigurationEngine.FileSink.Apply");
            }

            if (!Initialized)
            {
                throw NotInitializedException("LabelConfigurationEngine.FileSink.Apply");
            }

            // The check comes after the disposed and initialized checks, so those errors take
            // priority over a null statement.
            if (SQL == null)
            {
                throw new ArgumentNullException("SQL");
            }

            _OutputStream.WriteLine(SQL);
            // Each statement is followed by GO, so it becomes its own batch when run by tools that
            // treat GO as a batch separator.
            _OutputStream.WriteLine("GO");
            _OutputStream.WriteLine();
        }

        /// <summary>
        /// Writes a statement to the script file.
        /// </summary>
        /// <param name="SQL">The statement to write.</param>
        /// <param name="Transactable">Ignored for file sink.</param>
        public void Apply(string SQL, bool Transactable)
        {
            // A file has no transaction to join, so both overloads write the same output.
            Apply(SQL);
        }

        /// <summary>
        /// Writes a series of statements to the script file.
        /// </summary>
        /// <param name="SQL">The Collection of statements to write.</param>
        public void Apply(StringCollection SQL)
        {
            // Statements are written in collection order. A null entry throws after the earlier
            // entries have already been written.
            foreach (string Stmt in SQL)
            {
                Apply(Stmt);
            }
        }

        /// <summary>
        /// Writes a series of statements to the script file.
        /// </summary>
        /// <param name="SQL">The Collection of statements to write.</param>
        /// <param name="Transactable">Ignored for file sink.</param>
        public void Apply(StringCollection SQL, bool Transactable)
        {
            foreach (string Stmt in SQL)
            {
                Apply(Stmt, Transactable);
            }
        }

        /// <summary>
        /// Finishes the script by closing the file.
        /// </summary>
        public void CompleteWork()
        {
            if (Disposed)
            {
                throw DisposedException("LabelConfigurationEngine.FileSink.CompleteWork");
            }

            if (!Initialized)
            {
                throw NotInitializedException("LabelConfigurationEngine.FileSink.CompleteWork");
            }

            // After Close, Initialized still reports true because the stream reference is kept,
            // and further writes fail in the StreamWriter.
            _OutputStream.Flush();
            _OutputStream.Close();
        }

        /// <summary>
        /// Deletes the destination file.
        /// </summary>
        /// <exception cref="LabelPolicyGenerationException">Thrown if the output file cannot be deleted.</exception>
        /// <remarks>
        /// FileSink is not transactable, so the output is deleted, but cannot
        /// be rolled back to pre-FileSink.Initialize status.
        /// </remarks>
        public void AbortWork()
        {
            if (Disposed)
            {
                throw DisposedException("LabelConfigurationEngine.FileSink.AbortWork");
            }

            // Close the output file if it's been opened.
            if (_OutputStream != null)
            {
                _OutputStream.Flush();
                _OutputStream.Close();
            }

            // Delete the file.
            try
            {
                // Only an IOException is wrapped. Other exceptions from File.Delete, such as
                // UnauthorizedAccessException, pass through unchanged.
                if (File.Exists(_ScriptFile))
                {
                    File.Delete(_ScriptFile);
                }
            }
            catch (IOException ex)
            {
                // This file should have been empty when we opened it fresh, so
                // this shouldn't really fail unless someone else is trying
                // to open it.
                throw new LabelPolicyGenerationException("Failed to delete file (" + _ScriptFile + ") in FileSink.AbortWork.  See InnerException for details.", ex);
            }

        }

        /// <summary>
        /// Public method to clean up the object before it's garbage-collected.  Allows immediate
        /// deletion of the object.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls are harmless, because the stream is closed only on the first call.
            if (!_Disposed)
            {
                if (_OutputStream != null)
                {
                    _OutputStream.Close();
                }
            }

            _Disposed = true;
            // The finalizer calls Dispose, so suppressing finalization here stops a second run
            // once Dispose has been called explicitly.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~FileSink()
        { Dispose(); }

        #region Private methods

        private static InvalidOperationException NotInitializedException(string Source)
        {
            InvalidOperationException retval = new InvalidOperationException("FileSink not Initialized");
            // Source carries the name of the calling method, so the exception shows which
            // operation was used out of order.
            retval.Source = Source;
            return retval;
        }

        private static ObjectDisposedException DisposedException(string Source)
        {
            ObjectDisposedException retval = new ObjectDisposedException("FileSink");
            retval.Source = Source;
            return retval;
        }

        #endregion
    }
}
