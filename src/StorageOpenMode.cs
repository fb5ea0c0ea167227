using System;
namespace SolFS
{
	/// <summary>How the system should open a file.
	/// </summary>
	public enum StorageOpenMode
	{
		/// <summary> Opens file and overwrites content or creates a new file.</summary>
		somOpenAlways = 3,
		/// <summary>Opens existing file.</summary>
		somOpenExisting = 2,
		/// <summary>Overwrite content or create always new file.</summary>
		somCreateAlways = 1,
		/// <summary>Create always new file. Exception is raised if file with the same name already exists.</summary>
		somCreateNew = 0
	}

}
