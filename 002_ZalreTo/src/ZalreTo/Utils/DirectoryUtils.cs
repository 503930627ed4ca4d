/*
 * Path helpers for the upgrade code. They give the assembly directory and executable path from the
 * assembly location, and a per-product working folder under the common application data folder,
 * named with a slug of the product name. They also return the local application data folder and
 * pull an MSI log directory out of installer parameters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalreTo.Utils;

internal static class DirectoryUtils
{
	internal static string GetAssemblyDirectory(Assembly assembly)
	{
		var uri = new UriBuilder(new Uri(assembly.Location));
		var path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

		// The trailing backslash lets callers append file and folder names directly.
		return path + "\\";
	}

	internal static string GetAppWorkingDirectory(Assembly assembly)
	{
		var productVersion = FileVersionInfo.GetVersionInfo(assembly.Location);

		var localAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "I.CA", Slugify(productVersion.ProductName ?? assembly.FullName)) + "\\";

		var di = new DirectoryInfo(localAppDataDir);
		if (!di.Exists)
		{
			di.Create();
		}

		return localAppDataDir;
	}

	/// <summary>
	/// Keeps only a-z, digits, whitespace and hyphens, collapses whitespace runs, cuts to 45
	/// characters and turns spaces into hyphens. For example, "My  App v2.0" becomes "my app v20"
	/// and then "my-app-v20".
	/// </summary>
	private static string Slugify(string phrase)
	{
		var str = RemoveAccent(phrase).ToLower();
		str = Regex.Replace(str, "[^a-z0-9\\s-]", "", RegexOptions.Compiled);
		str = Regex.Replace(str, "\\s+", " ", RegexOptions.Compiled).Trim();
		str = str.Substring(0, str.Length <= 45 ? str.Length : 45).Trim();
		str = Regex.Replace(str, "\\s", "-", RegexOptions.Compiled);
		return str;
	}

	private static string RemoveAccent(string txt)
	{
		// Registering the code-pages provider makes code-page encodings available to
		// Encoding.GetEncoding.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		byte[] bytes = Encoding.GetEncoding("Cyrillic").GetBytes(txt);
		return Encoding.ASCII.GetString(bytes);
	}

	internal static string GetExecutePath(Assembly assembly)
	{
		var uri = new UriBuilder(new Uri(assembly.Location));
		return Uri.UnescapeDataString(uri.Path);
	}

	internal static string GetAppDataLocal()
	{
		return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	}

	internal static string? GetMsiLoggingDirectory(string msiParam)
	{
		string? msiLoggingDir;
#pragma warning disable CA1307 // Specify StringComparison
		// Only parameters in the form /l*vx "path" yield a directory; any other input returns
		// null.
		if (msiParam.StartsWith("/l*vx \"") && msiParam.EndsWith("\""))
		{
			try
			{
				msiLoggingDir = Path.GetDirectoryName(msiParam.Substring(7, msiParam.Length - 7 - 2));
			}
			catch (Exception)
			{
				msiLoggingDir = null;
			}
		}
		else
		{
			return null;
		}
#pragma warning restore CA1307 // Specify StringComparison
		return msiLoggingDir;
	}
}
