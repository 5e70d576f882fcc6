/*
 * Tests FileSink through its IConfigurationSink members, writing into a temporary folder that each
 * test instance creates and Dispose deletes. One test traces a full call sequence and compares the
 * exact script text. The others check which exceptions Initialize and Apply raise, and their
 * Source values. The last checks that AbortWork removes the output file and that Dispose makes
 * later calls throw ObjectDisposedException.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine;
using Xunit;

namespace Security.Tests
{
    public class FileSinkTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string _Folder = Directory.CreateTempSubdirectory("filesink").FullName;

        public void Dispose()
        {
            // The recursive flag also removes the written script; a non-recursive delete fails on
            // a folder that is not empty.
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// Wraps values in a StringCollection so the tests reach the collection overloads of
        /// PreApply and Apply.
        /// </summary>
        private static StringCollection Strings(params string[] values)
        {
            StringCollection retval = new StringCollection();
            retval.AddRange(values);
            return retval;
        }

        [Fact]
        public void WritesPreWorkAnnotationsAndStatementsEachWithGo()
        {
            string file = Path.Combine(_Folder, "out.sql");
            using (FileSink fileSink = new FileSink(file))
            {
                IConfigurationSink sink = fileSink;
                sink.PreApply("USE [Db]");
                sink.PreApply(Strings("SET NOCOUNT ON"));
                sink.Initialize();
                sink.Annotate("-- policy");
                sink.Apply("S1");
                sink.Apply("S2", true);
                sink.Apply(Strings("S3", "S4"));
                sink.Apply(Strings("S5"), false);
                // This text is absent from the expected output, so pre-work given after Initialize
                // is not written.
                sink.PreApply("SET LATE ON");
                sink.CompleteWork();
            }

            // Pre-work lines are followed by a blank line, GO and a blank line. The annotation
            // stands alone. Each statement, from either overload and with either flag value, gets
            // its own GO and blank line.
            string expected = "USE [Db]\nSET NOCOUNT ON\n\nGO\n\n-- policy\n"
                + "S1\nGO\n\nS2\nGO\n\nS3\nGO\n\nS4\nGO\n\nS5\nGO\n\n";
            // The expectation is written with \n and converted, so it matches on any platform.
            Assert.Equal(expected.Replace("\n", Environment.NewLine), File.ReadAllText(file));
        }

        [Fact]
        public void InitializeRejectsMissingOrUnusableFileNames()
        {
            Assert.Throws<InvalidOperationException>(() => new FileSink().Initialize());
            Assert.Throws<ArgumentException>(() => new FileSink("out.sql").Initialize());
            // A path inside a folder that does not exist is rejected like the bare file name
            // above.
            Assert.Throws<ArgumentException>(() => new FileSink(Path.Combine(_Folder, "missing", "out.sql")).Initialize());
        }

        [Fact]
        public void ApplyBeforeInitializeThrows()
        {
            FileSink sink = new FileSink(Path.Combine(_Folder, "out.sql"));
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => sink.Apply("S1"));
            // Source names the sink class and the member that failed.
            Assert.Equal("LabelConfigurationEngine.FileSink.Apply", ex.Source);
        }

        [Fact]
        public void AbortWorkDeletesTheFileAndDisposeEndsTheSink()
        {
            string file = Path.Combine(_Folder, "out.sql");
            FileSink sink = new FileSink(file);
            sink.Initialize();
            sink.Apply("S1");
            // Aborting deletes the partly written script.
            sink.AbortWork();
            Assert.False(File.Exists(file));

            sink.Dispose();
            Assert.True(sink.Disposed);
            // After Dispose, each checked member throws ObjectDisposedException, and Source names
            // the member.
            ObjectDisposedException ex = Assert.Throws<ObjectDisposedException>(() => sink.PreApply("S1"));
            Assert.Equal("LabelConfigurationEngine.FileSink.PreApply", ex.Source);
            Assert.Throws<ObjectDisposedException>(() => sink.Initialize());
            Assert.Throws<ObjectDisposedException>(() => sink.AbortWork());
        }
    }
}
