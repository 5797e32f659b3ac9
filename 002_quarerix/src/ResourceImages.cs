using System.Drawing;
using System.IO;
using System.Reflection;

internal static class ResourceImages
{
	public static Image LoadResourceImage()
	{
		// Returns null when the resource is missing. The stream is disposed on return, while GDI+
		// expects the stream to remain open for the Image's lifetime.
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Strings.dkd(-281367664)))
		{
			return (stream != null) ? Image.FromStream(stream) : null;
		}
	}
}
