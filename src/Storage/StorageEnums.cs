namespace PELRILOR.Storage
{
	/// <summary>
	/// Outcome of a storage operation that reports failure instead of throwing.
	/// </summary>
	public enum IOResult
	{
		Success,
		/// <summary>
		/// The operation threw and gave up after its retries.
		/// </summary>
		Exception,
		/// <summary>
		/// The named file or folder does not exist.
		/// </summary>
		InvalidReference
	}

	/// <summary>
	/// Why a save failed, carried by SaveException.
	/// </summary>
	public enum SaveErrorType
	{
		Undefined
	}

	/// <summary>
	/// What a BeginStorageAccess / EndStorageAccess pair is for; file managers that mount their
	/// storage log it.
	/// </summary>
	public enum StorageAccessRequest
	{
		LoadSettings,
		SaveSettings,
		LoadAchievements,
		SaveAchievements,
		IronManAddMark,
		SaveGame,
		RemovePlayer,
		BeginNewGame,
		RemoveDailySave,
		ClearForCloud
	}
}
