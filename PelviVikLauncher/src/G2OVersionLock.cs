/*
 * Holds a version, a loader version and a list of client files.
 */
using System;
using System.Net.Http;
using System.Windows.Controls;
namespace SelviRo
{
	public class G2OVersionLock
	{
		public string Version;
		public string LoaderVersion;
		public ClientFile[] Files;
	}
}
