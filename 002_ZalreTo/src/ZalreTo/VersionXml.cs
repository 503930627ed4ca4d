/*
 * Downloads an XML document from the given URL and reads NewVersion, MsiUrl, MsiMethod and
 * MsiParameters from the root's Version child element. It can then download the MSI from MsiUrl to
 * a file. Each instance owns its own HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZalreTo;

public class VersionXml
{
	private readonly HttpClient _client = new HttpClient();

	private readonly string _urlVersion;

	public VersionXml(string url)
	{
		_urlVersion = url;
	}

	public string NewVersion { get; private set; }

	public string MsiUrl { get; private set; }

	public string MsiMethod { get; private set; }

	public string MsiParameters { get; private set; }

	public string MsiFilePath { get; private set; }
	
	public async Task<bool> DownloadXmlAndParse()
	{
		string response = await _client.GetStringAsync(_urlVersion);
		// Element looks for a Version child of the parsed root. If there is none, the method
		// returns false and leaves the properties unchanged.
		var rootElement = XElement.Parse(response).Element("Version");
		if (rootElement == null)
		{
			return false;
		}

		NewVersion = rootElement.Element("NewVersion")?.Value.Trim();
		MsiUrl = rootElement.Element("MsiUrl")?.Value.Trim();
		MsiMethod = rootElement.Element("MsiMethod")?.Value?.Trim();
		MsiParameters = rootElement.Element("MsiParameters")?.Value?.Trim();

		return true;
	}

	/// <summary>
	/// MsiUrl must already be set by DownloadXmlAndParse. MsiFilePath is set only when the file
	/// exists after writing.
	/// </summary>
	public async Task<bool> DownloadMsiAsync(string msiPath)
	{
		var msiContent = await _client.GetByteArrayAsync(MsiUrl);

		File.WriteAllBytes(msiPath, msiContent);

		if (File.Exists(msiPath))
		{
			MsiFilePath = msiPath;
			return true;
		}

		return false;
	}
}
