/*
 * Writes copies of a mail stream to dump files on disk, one file per dump point (before, after and
 * commit). The static constructor builds the shared directory prefix from the configured home
 * directory and creates that directory if it does not exist. Each instance then fixes its three
 * file names from one new GUID. DumpMailContent picks the file for the requested point, overwrites
 * it with the whole source stream through DumpStream, and logs any exception instead of passing it
 * on.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
	/// <summary>
	/// Summary description for hookScanSession.
	/// </summary>
	public class hookScanSession : hookIScanSession
	{
        /// <summary>
        /// One GUID per session keeps the dump files of different sessions apart, while the three
        /// files of one session differ only by their suffix.
        /// </summary>
        private Guid m_DumpGuid = System.Guid.NewGuid();

        private StringBuilder m_sBeforeDumpFileName = new StringBuilder();

        private StringBuilder m_sAfterDumpFileName = new StringBuilder();

        private StringBuilder m_sCommitDumpFileName = new StringBuilder();

        /// <summary>
        /// Set once for all instances; it ends with the MailDump subdirectory and its trailing
        /// backslash, so a file name can be appended to it directly.
        /// </summary>
        static private string s_sPrefix;

        private const string m_sSubDir = @"Debug\MailDump\";
        private const string m_sBeforeSuffix = "-before.log";
        private const string m_sAfterSuffix = "-after.log";
        private const string m_sCommitSuffix = "-commit.log";

        static hookScanSession()
        {
            s_sPrefix = utilE12TransportScanConfig.Instance.HomeDir + m_sSubDir;
            if(!Directory.Exists(s_sPrefix))
            {
                Directory.CreateDirectory(s_sPrefix);
            }
        }

		public hookScanSession()
		{
            MakeDumpFileNames();
        }

        public void DumpMailContent(Stream src, DumpPoint dumpPoint)
        {
            try
            {
                FileStream fileStream;
                // FileMode.Create replaces an earlier dump for the same point in this session. An
                // unknown dump point throws, and the catch below logs it.
                if (DumpPoint.DUMP_BEFORE == dumpPoint)
                {
                    fileStream = new FileStream(m_sBeforeDumpFileName.ToString(), FileMode.Create, FileAccess.Write,FileShare.None);
                }
                else if (DumpPoint.DUMP_AFTER == dumpPoint)
                {
                    fileStream = new FileStream(m_sAfterDumpFileName.ToString(), FileMode.Create, FileAccess.Write,FileShare.None);
                }
                else if (DumpPoint.DUMP_COMMIT == dumpPoint)
                {
                    fileStream = new FileStream(m_sCommitDumpFileName.ToString(), FileMode.Create, FileAccess.Write,FileShare.None);
                }
                else
                {
                    throw new InvalidDataException();
                }
                try
                {
                    DumpStream(fileStream, src);

                    fileStream.Flush();
                }
                finally
                {
                    // Closing in finally releases the file handle even when copying fails.
                    fileStream.Close();
                }
            }
            catch (Exception except)
            {
                utilDebug.LogException(except, "hookScanSession::DumpMailContent");
            }
        }

        // copy mail content from the start of src to dest
        private void DumpStream(Stream dest, Stream src)
        {
            // Rewinding makes the dump hold the full content whatever the caller's position was,
            // and it leaves the source at its end; the source must be seekable.
            src.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[4096];
            while(src.Position < src.Length)
            {
                int cnt = src.Read(buffer, 0, 4096);
                dest.Write(buffer, 0, cnt);
            }
        }

        /// <summary>
        /// Called once, from the constructor; each builder ends as prefix plus GUID plus suffix,
        /// for example HomeDir\Debug\MailDump\&lt;guid&gt;-before.log.
        /// </summary>
        private void MakeDumpFileNames()
        {
            m_sBeforeDumpFileName.Append(s_sPrefix);
            m_sBeforeDumpFileName.Append(m_DumpGuid.ToString());
            m_sBeforeDumpFileName.Append(m_sBeforeSuffix);

            m_sAfterDumpFileName.Append(s_sPrefix);
            m_sAfterDumpFileName.Append(m_DumpGuid.ToString());
            m_sAfterDumpFileName.Append(m_sAfterSuffix);

            m_sCommitDumpFileName.Append(s_sPrefix);
            m_sCommitDumpFileName.Append(m_DumpGuid.ToString());
            m_sCommitDumpFileName.Append(m_sCommitSuffix);
        }
	}
}
