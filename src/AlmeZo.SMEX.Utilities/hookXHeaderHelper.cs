/*
 * Builds the semicolon-separated virus-scan stamp text and returns the fixed header names used
 * when stamping mail. GetVSValue reads the stamp vendor and version from the shared
 * utilE12TransportScanConfig.Instance on every call, so a registry reload changes later stamps
 * without any change here.
 */
using System.Text;
using Microsoft.Win32;


//
// X Header related helper class
//
namespace AlmeZo.SMEX.Utilities
{
	public class hookXHeaderHelper
	{
		public enum VIRSCAN_RESULT
		{
			VIRSCAN_NO_VIRUS			= 0,
			VIRSCAN_VIRUS_PRESENT		= 1,
			VIRSCAN_VIRUS_CLEANED		= 2,
			VIRSCAN_DELETE_MESSAGE		= 3,
		};
			
		public hookXHeaderHelper()
		{
		}

		public string GetVSValue(int iResult)
		{
			return GetVSValue(iResult, m_sDefaultInfo);
		}

		/// <summary>
		/// Each of the four parts is followed by the separator, including the last. For example,
		/// vendor "ScanMail", version 1, result 0 and info "x" give "ScanMail;1;0;x;".
		/// </summary>
		public string GetVSValue(int iResult, string sInfo)
		{		
			StringBuilder sBuilder = new StringBuilder(256);

			sBuilder.Append(utilE12TransportScanConfig.Instance.VirusScanStampVendor);
			sBuilder.Append(m_sStampSeparator[0]);
			sBuilder.Append(utilE12TransportScanConfig.Instance.VirusScanStampVersion);
			sBuilder.Append(m_sStampSeparator[0]);
			sBuilder.Append(iResult);
			sBuilder.Append(m_sStampSeparator[0]);
			sBuilder.Append(sInfo);
			sBuilder.Append(m_sStampSeparator[0]);

			return sBuilder.ToString();
		}

		/// <summary>
		/// Returns the same array the stamp builder uses, so a caller that splits a stamp on it
		/// matches the format built above.
		/// </summary>
		public string[] GetStampSeparator()
		{
			return m_sStampSeparator;
		}

		//
		//=========================== Default value =================================
		//

		public string GetVSHeader()
		{
			return m_sHeader;
		}

		public string GetTrustScanHeader()
		{
			return m_sTrustScanHeader;
		}

		/// <summary>
		/// A true value selects the file header and false selects the URL header.
		/// </summary>
		public string GetVAAnalyzedHeader(bool bFile)
		{
			return bFile ? m_sVAAnalyzedFileHeader : m_sVAAnalyzedUrlHeader;
		}

		private string[] m_sStampSeparator		= {";"};

		public const string m_sHeader			= "X-MS-Exchange-Organization-AVStamp-Mailbox";
		public const string m_sTrustScanHeader		= "X-AlmeZo-SMEX-TrustScan";
		public const string m_sVAAnalyzedFileHeader	= "X-AlmeZo-SMEX-VAAnalyzed-File";
		public const string m_sVAAnalyzedUrlHeader	= "X-AlmeZo-SMEX-VAAnalyzed-URL";
		public const string m_sDefaultInfo		= "This mail has been scanned by AlmeZo ScanMail for Microsoft Exchange";
	}
}
