// Stand-in for the Windows Script Host shell object (the WshShell COM class, absent here). It is
// compiled into 004_NativeCode, whose IWshShell and IWshShortcut it implements. CreateShortcut
// reads a Shell Link (.lnk) file in its binary format: TargetPath is the link's local base path
// and Arguments its command-line arguments. It only reads shortcuts; it never saves one.
using System.IO;
using System.Text;
using static System.BitConverter;

namespace IWshRuntimeLibrary
{
	public class WshShell : IWshShell
	{
		private const int HeaderSize = 0x4C;
		private const int HasLinkTargetIdList = 0x01, HasLinkInfo = 0x02, HasName = 0x04, HasArguments = 0x20, IsUnicode = 0x80;

		public object CreateShortcut(string PathLink)
		{
			var data = File.ReadAllBytes(PathLink);
			if (data.Length < HeaderSize || ToInt32(data, 0) != HeaderSize)
			{
				throw new InvalidDataException("Not a shell link: " + PathLink);
			}

			var shortcut = new WshShortcut { FullName = Path.GetFullPath(PathLink) };
			var flags = ToInt32(data, 0x14);
			var pos = HeaderSize;
			if ((flags & HasLinkTargetIdList) != 0)
			{
				pos += 2 + ToUInt16(data, pos);
			}
			if ((flags & HasLinkInfo) != 0)
			{
				// LinkInfo: size, header size, flags (bit 0: a volume and a local base path are
				// present), then offsets; the Unicode base path offset follows when the header has it.
				if ((ToInt32(data, pos + 8) & 1) != 0)
				{
					shortcut.TargetPath = ToInt32(data, pos + 4) >= 0x24
						? ReadTerminated(data, pos + ToInt32(data, pos + 0x1C), true)
						: ReadTerminated(data, pos + ToInt32(data, pos + 0x10), false);
				}
				pos += ToInt32(data, pos);
			}

			// The string data follow in flag order: name, relative path, working directory, arguments.
			var unicode = (flags & IsUnicode) != 0;
			for (var flag = HasName; flag <= HasArguments; flag <<= 1)
			{
				if ((flags & flag) == 0)
				{
					continue;
				}
				var size = ToUInt16(data, pos) * (unicode ? 2 : 1);
				if (flag == HasArguments)
				{
					shortcut.Arguments = Decode(data, pos + 2, size, unicode);
				}
				pos += 2 + size;
			}
			return shortcut;
		}

		private static string ReadTerminated(byte[] data, int start, bool unicode)
		{
			var end = start;
			while (data[end] != 0 || (unicode && data[end + 1] != 0))
			{
				end += unicode ? 2 : 1;
			}
			return Decode(data, start, end - start, unicode);
		}

		private static string Decode(byte[] data, int start, int count, bool unicode)
		{
			return (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, start, count);
		}
	}

	public class WshShortcut : IWshShortcut
	{
		public string TargetPath { get; set; } = "";
		public string FullName { get; set; } = "";
		public string Arguments { get; set; } = "";
	}
}
