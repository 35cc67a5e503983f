/*
 * Base for classes that set up a database server under one directory. Subclasses implement
 * InstantiateServer, and the Effective* properties use the explicit bin, data and log paths or,
 * when those are null, fall back to bin, data and log/db.log under BasePath.
 */
using System;
using System.IO;

namespace ALBELOR.Data
{
	public abstract class AbstractDatabaseManager : IDatabaseManager
	{
		protected static int DefaultPort;
		protected static string DefaultPassword;

		public string BasePath;
		public string BinDir;
		public string DataDir;
		public string LogFilePath;
		public string AdminUser;
		public string AdminPassword;
		public int Port;

		public abstract void InstantiateServer(bool throwIfExists = false);

		protected string EffectiveBinDir
		{
			get { return BinDir ?? Path.Combine(BasePath, "bin"); }
		}

		protected string EffectiveDataDir
		{
			get { return DataDir ?? Path.Combine(BasePath, "data"); }
		}

		protected string EffectiveLogFilePath
		{
			get { return LogFilePath ?? Path.Combine(BasePath, "log", "db.log"); }
		}

		/// <summary>
		/// Creates the data directory and returns its path. If the directory already holds files,
		/// it returns null, or throws when throwIfExists is set. An existing empty directory is
		/// reused.
		/// </summary>
		protected string EnsureDataDir(bool throwIfExists = false)
		{
			string dir = EffectiveDataDir;
			if(Directory.Exists(dir) && Directory.GetFiles(dir).Length != 0)
			{
				string msg = "directory " + dir + " exists and has files";
				if(throwIfExists)
					throw new Exception(msg);
				return null;
			}
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
