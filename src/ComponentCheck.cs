/*
 * Records the result of checking component files against a hash manifest. ComponentFile holds one
 * file's expected and actual hash, its state and diagnostic details. ComponentCheck holds the
 * overall state, the first failing file and every per-file result. Code and Text turn the overall
 * state into a short code and a user-facing message.
 */
namespace ClearDesk {
	internal sealed class ComponentFile {
		public string Name, Expected, Actual, Error, Version, Signature;
		/// <summary>
		/// A value of -1 means no size was read; the diagnostic report prints size, time, version
		/// and signature only when this is zero or more.
		/// </summary>
		public long Size = -1;
		public System.DateTime Mtime;
		public ComponentState State;
		public bool Zone;
		public string Attributes = "";
	}

	internal sealed class ComponentCheck {
		public ComponentState State;
		public bool Ok => State == ComponentState.Ok;
		public string File, Detail, Dir;
		public bool UnverifiedAllowed;
		public string Code {
			get {
				switch (State) {
					// An Ok reached by allowing an unverified component gets its own code, so it
					// stays distinct from a clean pass.
					case ComponentState.Ok: return UnverifiedAllowed ? "TB-09" : "TB-00";
					case ComponentState.NoManifest: return "TB-01";
					case ComponentState.Missing: return "TB-02";
					case ComponentState.Mismatch: return "TB-03";
					case ComponentState.Busy: return "TB-04";
					default: return "TB-05";
				}
			}
		}
		public string Text {
			get {
				switch (State) {
					case ComponentState.Ok: return UnverifiedAllowed ? "按你的设置使用了未通过哈希校验的组件：" + File : "正常";
					case ComponentState.NoManifest: return "缺少组件校验清单";
					case ComponentState.Missing: return "组件文件缺失或被安全软件移走：" + File;
					case ComponentState.Mismatch: return "组件文件与校验清单不一致：" + File;
					case ComponentState.Busy: return "组件文件暂时被占用：" + File;
					default: return "组件校验清单无效";
				}
			}
		}
		public string Source = "";
		public System.Collections.Generic.List<ComponentFile> Files = new System.Collections.Generic.List<ComponentFile>();
	}
}
