using System.Drawing;
using System.IO;
using System.Reflection;

internal static class ResourceImages
{
	public static Image LoadResourceImage()
	{
		// Returns null when the resource is missing. The data is copied into a memory stream that
		// stays open for the Image's lifetime, as GDI+ expects.
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Strings.dkd(-281367664)))
		{
			if (stream == null)
			{
				return null;
			}
			MemoryStream memory = new MemoryStream();
			stream.CopyTo(memory);
			memory.Position = 0;
			return Image.FromStream(memory);
		}
	}
}
