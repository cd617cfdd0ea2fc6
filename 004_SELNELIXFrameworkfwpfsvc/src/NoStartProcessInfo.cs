using System.Collections.Generic;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// 起動を抑止するプロセス情報
	/// </summary>
	public class NoStartProcessInfo
	{
		/// <summary>
		/// 抑止するプロセス名(拡張子なし、大文字小文字を区別)
		/// </summary>
		public List<string> NoStartProcessNameList { get; set; } = new List<string>();
	}
}
