// Stand-in for the engine's image-conversion module (assembly UnityEngine.ImageConversionModule): loading a PNG
// gives the texture the image's size.
using System;

namespace UnityEngine
{
	public static class ImageConversion
	{
		// The width and height are the first two fields of the PNG's IHDR chunk, after the 8-byte signature.
		public static bool LoadImage(Texture2D tex, byte[] data)
		{
			if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
			return tex.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
		}

		static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
	}
}
