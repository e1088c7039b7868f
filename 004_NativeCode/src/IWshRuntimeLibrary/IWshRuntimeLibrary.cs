/*
 * Declares COM interfaces for the Windows Script Host shell and shortcut objects, so managed code
 * can call them without a separate interop assembly. A caller passes a link path to
 * CreateShortcut, casts the returned dispatch object to IWshShortcut, and then reads or sets its
 * target and arguments.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
	[Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
	[TypeIdentifier]
	[DefaultMember("FullName")]
	[ComImport]
	public interface IWshShortcut
	{
		/// <summary>
		/// Executable or file the link opens, marshalled as a BSTR in both directions.
		/// </summary>
		[DispId(1005)]
		string TargetPath { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1005)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [param: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1005)] set; }

		/// <summary>
		/// Read-only path of the link file itself; DispId 0 also makes it the default member.
		/// </summary>
		[DispId(0)]
		string FullName { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }


		/// <summary>
		/// Command-line text passed to the target when the shortcut is launched.
		/// </summary>
		[DispId(1000)]
		string Arguments { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1000)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(1000)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
	}

	[Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
	[TypeIdentifier]
	[ComImport]
	public interface IWshShell
	{
		/// <summary>
		/// Returns a late-bound IDispatch object that callers must cast to IWshShortcut.
		/// </summary>
		[DispId(1002)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		object CreateShortcut([In][MarshalAs(UnmanagedType.BStr)] string PathLink);
	}
}
