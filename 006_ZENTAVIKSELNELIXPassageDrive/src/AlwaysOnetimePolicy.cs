namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// 常時ワンタイム ポリシー設定
	/// (同期ストレージを使わないため、ポリシーは無い: ワークフォルダーと同じく何も設定しない)
	/// </summary>
	public class AlwaysOnetimePolicy : WorkfolderPolicy
	{
	}
}
