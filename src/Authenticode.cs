/*
 * Reports whether a file carries a valid Authenticode signature as a short status string, and
 * returns the signer's simple name through an out parameter. Status first checks that the file can
 * be opened for reading, through the OpenProbe hook when it is set or Probe otherwise, so an
 * unreadable file is reported as unknown rather than unsigned. It then reads the signer from the
 * embedded certificate and calls WinVerifyTrust with no UI and no revocation checks. The return
 * code and the last Win32 error are mapped to valid, unsigned, unknown or invalid.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace ClearDesk {
	internal static class Authenticode {
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WINTRUST_FILE_INFO { public int cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }
		/// <summary>
		/// Field order and types follow the native structure; cbStruct is filled from
		/// Marshal.SizeOf so it matches the layout of the running process.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WINTRUST_DATA { public int cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public int dwUIChoice; public int fdwRevocationChecks; public int dwUnionChoice; public IntPtr pFile; public int dwStateAction; public IntPtr hWVTStateData; public IntPtr pwszURLReference; public int dwProvFlags; public int dwUIContext; public IntPtr pSignatureSettings; }
		[DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);
		internal static Func<string, string> OpenProbe;   // 测试探针：替换文件可读性检查
		public static string Status(string path, out string signer) {
			signer = "";
			// 文件读不出来就不说「无签名」，如实说无法检查
			string openErr = OpenProbe != null ? OpenProbe(path) : Probe(path);
			if (openErr != null) return "未知（文件读不了：" + openErr + "，所以无法检查签名；不代表没有签名）";
			try {
				// The signer lookup is best effort and separate from the verdict: if no
				// certificate can be read, signer stays empty and verification still runs.
				try { var c = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); signer = c.GetNameInfo(X509NameType.SimpleName, false); } catch { }
				var wfi = new WINTRUST_FILE_INFO { pcwszFilePath = path };
				wfi.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
				// WINTRUST_DATA holds the file info only as a pointer, so it is copied into
				// unmanaged memory; the finally block frees it on every return path.
				var pFile = Marshal.AllocHGlobal(wfi.cbStruct);
				try {
					Marshal.StructureToPtr(wfi, pFile, false);
					var wd = new WINTRUST_DATA { dwUIChoice = 2 /*WTD_UI_NONE*/, fdwRevocationChecks = 0 /*WTD_REVOKE_NONE*/, dwUnionChoice = 1 /*WTD_CHOICE_FILE*/, pFile = pFile, dwStateAction = 0 /*WTD_STATEACTION_IGNORE*/, dwProvFlags = 0x10 | 0x100 /*WTD_REVOCATION_CHECK_NONE | WTD_SAFER_FLAG*/ };
					wd.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
					var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
					int r = WinVerifyTrust(new IntPtr(-1), ref action, ref wd);
					// Read right after the call, before any other interop can overwrite it;
					// SetLastError on the import makes the value available.
					int gle = Marshal.GetLastWin32Error();
					if (r == 0) return "有效";
					if (r == unchecked((int)0x800B0100)) {
						// TRUST_E_NOSIGNATURE 时再看 GetLastError：只有没有错误或无签名类的代码才算「无签名」，
						// 其它代码说明根本没能检查签名
						uint g = (uint)gle;
						if (g == 0 || g == 0x800B0100 || g == 0x800B0003 || g == 0x800B0001) return "无签名";
						return "未知（验证签名时出错 0x" + gle.ToString("X8") + "；不代表没有签名）";
					}
					// Any other nonzero result, such as an untrusted or altered signature, is
					// shown with its code in eight hex digits.
					return "无效(0x" + r.ToString("X8") + ")";
				} finally { Marshal.FreeHGlobal(pFile); }
			} catch (Exception e) { return "无法检查(" + e.GetType().Name + ")"; }
		}

		// 试着以共享读方式打开文件：成功返回 null，失败返回原因
		internal static string Probe(string path) {
			// Write and Delete sharing let the probe open a file that another process holds open
			// for writing; the stream is closed again at once.
			try { using (new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) return null; }
			catch (Exception e) { return e.Message.Trim(); }
		}
	}
}
