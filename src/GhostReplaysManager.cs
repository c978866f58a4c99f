#region USINGS

using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using TelmeTra;
using BishopStringUtilities = TelmeTra.BishopStringUtilities;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

#endregion

/// <summary>
/// Base class for ghosts replays management, overridden per platform. Contains all shared logic & locations, workflow must be :
/// - Discover ghost files with DiscoverAllGhosts ;
/// - Listen for discovery result with WaitUntilDiscovery;
/// - Use Get...Ghosts... methods to get discovered ghosts from cache;
/// - Optionally set a rival;
/// - Optionally import/export.
/// </summary>
/// 
/// <remarks>Bundle methods are public only for dev's tweaks and must not be used otherwise.</remarks>
public abstract class GhostReplaysManager
{
	#region TYPES

	/// <summary> Describes result reported at the end of discovery. </summary>
	public class GhostsDiscoveryResult
	{
		#region METHODS

		/// <summary> Common constructor. </summary>
		public GhostsDiscoveryResult(bool success, int discovered, int failed)
		{
			isSuccess = success;
			numDiscovered = discovered;
			numFailed = failed;
		}

		#endregion

		#region DATA

		/// <summary> If true, means discovery wen fine; if false, means discovery failed. </summary>
		public bool isSuccess;
		/// <summary> Number of ghosts discovered. </summary>
		public int numDiscovered;
		/// <summary> Number of files failed to load or parse. </summary>
		public int numFailed;

		#endregion
	}

	/// <summary>
	/// Describes a data structure to upload ghosts in bundles to leaderboards. User must find ranges of fittable ids,
	/// and then a bundle can zip them in a single binary packet. Global leaderboards can't be included to bundles.
	/// </summary>
	public class GhostBundle
	{
		#region TYPES

		/// <summary> Describes result of AddRange method. </summary>
		public enum EAddMethod
		{
			Added,  // if a new range was created
			Merged  // if the range was merge with an existing range
		}

		/// <summary> Describes a range between two ELeaderboardsId. </summary>
		public class Range
		{
			#region METHODS

			/// <summary> Common constructor. Safely takes id order into account. </summary>
			public Range(ELeaderboardId from, ELeaderboardId to)
			{
				min = from;
				end = to;
			}

			/// <summary> Getter. Returns min id. </summary>
			public ELeaderboardId start
			{
				get { return this.min; }
				set
				{
					// Sets minvalue and keeps max ;
					if ((int)value <= (int)max)
					{
						this.min = value;
					}

					// Sets minvalue and turns current max into the new min ;
					else
					{
						this.min = max;
						this.max = value;
					}
				}
			}

			/// <summary> Getter. Returns max id. </summary>
			public ELeaderboardId end
			{
				get { return this.max; }
				set
				{
					// Sets maxvalue and keeps min ;
					if ((int)value >= (int)min)
					{
						this.max = value;
					}

					// Sets maxvalue and turns current min into the new max ;
					else
					{
						this.max = min;
						this.min = value;
					}
				}
			}

			/// <summary> Returns true if the given alue is within the bounds. </summary>
			public bool Contains(ELeaderboardId val) { return (int)val >= (int)start && (int)val <= (int)end; }

			/// <summary> Returns true if the given alue is within the bounds, or if it can fit into them. </summary>
			public bool ContainsOrCanInsert(ELeaderboardId val) { return (Contains(val) || CanInsert(val)); }

			/// <summary> Returns true if the given value can fit into the bounds. </summary>
			public bool CanInsert(ELeaderboardId val) { bool a; return CanInsert(val, out a); }
			private bool CanInsert(ELeaderboardId val, out bool isAtStart)
			{
				if (CanInsertAtStart(val))
				{
					isAtStart = true;
					return true;
				}
				else if (CanInsertAtEnd(val))
				{
					isAtStart = false;
					return true;
				}
				else
				{
					isAtStart = false;
					return false;
				}
			}
			private bool CanInsertAtStart(ELeaderboardId val) { return ((int)val == (int)start - 1); }
			private bool CanInsertAtEnd(ELeaderboardId val) { return ((int)val == (int)end + 1); }

			/// <summary> If possible, inserts the given value, extends the ragne and returns true. Returns false otherwise. </summary>
			public bool Insert(ELeaderboardId val)
			{
				// If already included, we don't have to do anything, and we consider it was a success ;
				if (Contains(val)) { return true; }

				// If not, we check if we can insert it as the new start ;
				if (CanInsertAtStart(val)) { min = val; return true; }

				// No luck with start, we check if we can insert it as the new end ;
				if (CanInsertAtEnd(val)) { max = val; return true; }

				// We didn't manage to include it in any way ;
				return false;
			}

			/// <summary>
			/// If possible, merges given range with itself and return true, otherwise returns false.
			/// See Intersect to make an actual intersection !
			/// </summary>
			public bool MergeIfPossible(GhostBundle.Range other)
			{
				if (other == this) { return true; }

				bool cs = Contains(other.start);
				bool ce = Contains(other.end);

				if (cs && ce) { return true; } // If we include the other's range, nothing to do, we're done ;

				bool os = other.Contains(start);
				bool oe = other.Contains(end);

				if (os && oe)
				{
					// If other includes us, we become it, and we're done ;
					min = other.start;
					max = other.end;
					return true;
				}

				if (cs)
				{
					// If we include other's start, we extend our end to other's end ;
					max = other.end;
					return true;
				}
				if (ce)
				{
					// If we include other's end, we extend our start to other's start ;
					min = other.start;
					return true;
				}

				if (CanInsertAtStart(other.start) || CanInsertAtStart(other.end))
				{
					min = other.start;
					return true;
				}

				if (CanInsertAtEnd(other.start) || CanInsertAtEnd(other.end))
				{
					max = other.end;
					return true;
				}

				return false;
			}

			#endregion

			#region DATA

			private ELeaderboardId min;
			private ELeaderboardId max;

			#endregion
		}

		#endregion

		#region METHODS

		/// <summary> Empty constructor. Inits empty lists. </summary>
		public GhostBundle()
		{
			this.ranges = new List<Range>();
		}

		/// <summary> Value constructor lite. </summary>
		public GhostBundle(Range range) : this() { AddRange(range); }

		/// <summary> Value constructor lite. </summary>
		public GhostBundle(List<Range> data)
		{
			this.ranges = new List<Range>();
			if (data != null)
			{
				for (int e = 0; e < data.Count; e++)
				{
					AddRange(data[e]);
				}
			}
		}

		/// <summary> Value constructor lite. </summary>
		public GhostBundle(ELeaderboardId rangeStart, ELeaderboardId rangeEnd) : this(new Range(rangeStart, rangeEnd)) { }

		/// <summary> Duplicate constructor. </summary>
		public GhostBundle(GhostBundle other, List<GhostDataWrapper> ghosts)
		{
			this.ranges = new List<Range>(other.ranges);
			this.internalGhosts = ghosts;
		}

		/// <summary> Destructor. </summary>
		~GhostBundle() { this.internalGhosts = null; }

		/// <summary> Tries to fit a new range into existing ranges, or create a new one. Eventually merges ranges.  </summary>
		public EAddMethod AddRange(Range range)
		{
			for (int r = 0; r < ranges.Count; r++)
			{
				if (ranges[r].MergeIfPossible(range))
				{
					ReEvaluateRangesWithRangeAtIndex(r);

					// Merged
					return EAddMethod.Merged;
				}
			}

			ranges.Add(range);

			// Added
			return EAddMethod.Added;
		}

		void ReEvaluateRangesWithRangeAtIndex(int index)
		{
			for (int r = 0; r < ranges.Count; r++)
			{
				if (index == r) { continue; }   // Exception for self-merging

				if (ranges[index].MergeIfPossible(ranges[r]))
				{
					ranges.RemoveAt(r);
					ReEvaluateRangesWithRangeAtIndex(r < index ? index - 1 : index);
					break;
				}
			}
		}

		/// <summary> Returns true if the specified range is bundled in this bundle. </summary>
		public bool Contains(ELeaderboardId val) { return ranges.FindIndex(range => range.Contains(val)) >= 0; }

		/// <summary>
		/// Retrieves the overall file size this bundle can reach, should all its ghosts be uploaded.
		/// Useful to prealloc the file buffer. User still has to actually get ghost data, so this method can still result in too large a file for that specific bundle.
		/// </summary>
		public int GetMaxSizeForUpload()
		{
			int max = 0;

			if (ranges.Count < 1) { return max; }

			for (int r = 0; r < ranges.Count; r++)
			{
				ELeaderboardId id = ranges[r].start;
				do
				{
					LeaderboardData data = ELeaderboardsMap.GetData(id);
					if (data != null)
					{
						LevelConfigData lvl = ELevelsMap.GetData(data.AssociatedLevel());
						if (lvl != null) { max += lvl.MaxGhostSizeForUpload(); }
					}

					id = (ELeaderboardId)(((int)id) + 1);
				}
				while ((int)id <= (int)ranges[r].end);
			}

			return max;
		}

		/// <summary>
		/// Fills the specified buffer with all local ghosts that should be in this bundle, according to the ranges it expects.
		/// Can cause uploaded ghosts counts to differ from intended bundle counts, if user has no local ghost, or bad range definition.
		/// </summary>
		public void GetGhosts(ref List<GhostDataWrapper> ghosts, bool cumulative = false)
		{
			if (ghosts == null) { ghosts = new List<GhostDataWrapper>(); }
			else if (!cumulative) { ghosts.Clear(); }

			if (ranges.Count < 1) { return; }


			if (this.internalGhosts != null)
			{
				for (int r = 0; r < ranges.Count; r++)
				{
					ELeaderboardId id1 = ranges[r].start;
					do
					{
						int internalIndex = this.internalGhosts.FindIndex(gdw =>
						{
							if (gdw == null || (gdw.collection == null && gdw.ghost == null)) { return false; }

							ELevel lvl;
							EDifficulty diff;
							bool verif;
							if (gdw.isCollection)
							{
								lvl = ELevel.NONE;
								diff = gdw.collection.difficulty;
								verif = gdw.collection.IsAnyPercent();
							}
							else
							{
								lvl = gdw.ghost.level;
								diff = gdw.ghost.difficulty;
								verif = gdw.ghost.IsAnyPercent();
							}

							LeaderboardData lbd = ELeaderboardsMap.GetData(lvl, diff, verif);
							if (lbd == null) { return false; }

							return (lbd.LeaderboardId() == id1);
						});

						// If ghost not found, no big deal ; if it was found we add it ;
						if (internalIndex >= 0)
						{
							ghosts.Add(this.internalGhosts[internalIndex]);
						}

						//////////

						int thatOrThatOne = (int)id1 + 1;
						id1 = (ELeaderboardId)thatOrThatOne;
					}
					while ((int)id1 <= (int)ranges[r].end);
				}
			}
			else
			{
				for (int r = 0; r < ranges.Count; r++)
				{
					ELeaderboardId id2 = ranges[r].start;
					do
					{
						// We request ghost, but no big deal if null ;
						GhostDataWrapper gdw2 = GhostReplaysManager.GetGhostForLeaderboard(id2);

						// If it wasn't null, it means player has this ghost and we should upload it ;
						if (gdw2 != null)
						{
							ghosts.Add(gdw2);
						}

						//////////

						int thatOrThatOne = (int)id2 + 1;
						id2 = (ELeaderboardId)thatOrThatOne;
					}
					while ((int)id2 <= (int)ranges[r].end);
				}
			}
		}

		/// <summary> Override bundle data with custom ghosts by replacing existing ghosts for the same leaderboard id. </summary>
		public bool SetGhost(ELeaderboardId leaderboard, GhostDataWrapper newGhost, bool doSetInternalDataIfInexistant = false)
		{
			if (this.internalGhosts == null)
			{
				if (doSetInternalDataIfInexistant)
				{
					// Gathered into a local: GetGhosts reads the field to choose where the ghosts
					// come from.
					List<GhostDataWrapper> gathered = null;
					GetGhosts(ref gathered);
					this.internalGhosts = gathered;
					if (this.internalGhosts == null) { return false; }
				}
				else
				{
					return false;
				}
			}

			LeaderboardData lbd = ELeaderboardsMap.GetData(leaderboard);
			if (lbd == null) { return false; }

			int found = this.internalGhosts.FindIndex(gdw =>
			{
				if (gdw == null || (gdw.collection == null && gdw.ghost == null)) { return false; }

				ELevel lvl;
				EDifficulty diff;
				bool verif;
				if (gdw.isCollection)
				{
					lvl = ELevel.NONE;
					diff = gdw.collection.difficulty;
					verif = gdw.collection.IsAnyPercent();
				}
				else
				{
					lvl = gdw.ghost.level;
					diff = gdw.ghost.difficulty;
					verif = gdw.ghost.IsAnyPercent();
				}

				return (lvl == lbd.AssociatedLevel()
					 && diff == lbd.Difficulty()
					 && verif == lbd.IsAnyPercentage()
				);
			});

			if (found >= 0)
			{
				this.internalGhosts[found] = newGhost;
			}
			else
			{
				this.internalGhosts.Add(newGhost);
			}

			return true;
		}

		/// <summary> Formats given ghosts as a binary array with given version and returns it. </summary>
		public byte[] GetBytes(int version = 31)
		{
			System.IO.MemoryStream mem;
			System.IO.BinaryWriter writer;

			try
			{
				mem = new System.IO.MemoryStream(102400);
				writer = new System.IO.BinaryWriter(mem);

				////////////////////////

				List<GhostDataWrapper> ghosts = null;
				GetGhosts(ref ghosts);

				writer.Write(version);
				writer.Write(ghosts.Count);

				for (int g = 0; g < ghosts.Count; g++)
				{
					byte[] bytes = ghosts[g].GetBytes(version);
					if (bytes != null && bytes.Length > 0)
					{
						writer.Write(bytes.Length);
						writer.Write(bytes);
					}
					else
					{
						writer.Write(0);
					}
				}

				/////////////////////////

				// Dump buffer in new array ;
				byte[] returnBuffer = mem.ToArray();
				writer.Close();
				mem.Close();

				return returnBuffer;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary> Working value, do not use ! </summary>
		public static void GetGhostsFromBundleBinary(ref List<GhostDataWrapper> ghosts, byte[] data, bool cumulative = false)
		{
			if (ghosts == null) { ghosts = new List<GhostDataWrapper>(); }
			else if (!cumulative) { ghosts.Clear(); }

			if (data == null || data.Length < 4) { return; } // Empty or invalid file, we exit here ;

			////////

			System.IO.MemoryStream mem;
			System.IO.BinaryReader reader;

			try
			{
				mem = new System.IO.MemoryStream(data);
				reader = new System.IO.BinaryReader(mem);

				/////////////////////////////////

				int version = reader.ReadInt32();

				int total = reader.ReadInt32();

				for (int g = 0; g < total; g++)
				{
					int entryLength = reader.ReadInt32();
					if (entryLength > 0)
					{
						byte[] ghostData = reader.ReadBytes(entryLength);

						GhostDataWrapper gdw = new GhostDataWrapper(ghostData);
						if (gdw.HasValidData())
						{
							ghosts.Add(gdw);
						}
					}
				}

				//////////////////////////////

				reader.Close();
				mem.Close();
			}
			catch (Exception)
			{
			}
		}

		#endregion

		#region DATA

		private List<Range> ranges;

		private List<GhostDataWrapper> internalGhosts = null;

		#endregion
	}

	/// <summary> Describes infos about a bundle : its index (-1 if none), the bundle itself, and all bundles. </summary>
	public class GhostBundleInfo
	{
		#region METHODS

		/// <summary> Empty constructor. </summary>
		public GhostBundleInfo()
		{
			this.index = -1;
			this.bundle = null;
			this.all = null;
		}

		/// <summary> Value constructor. </summary>
		public GhostBundleInfo(int index, GhostBundle bundle, GhostBundle[] all)
		{
			this.index = index;
			this.bundle = bundle;
			this.all = all;
		}

		/// <summary> Tells you if info is valid. Does not check consistency. </summary>
		public bool IsValid() { return (all != null && this.index >= 0 && this.index < all.Length && bundle != null); }

		#endregion

		#region DATA

		/// <summary> Index of bundle in array, if known. </summary>
		public int index;
		/// <summary> The bundle itself, if any. </summary>
		public GhostBundle bundle;
		/// <summary> The bundles array itself, if any. </summary>
		public GhostBundle[] all;

		#endregion
	}

	#endregion

	#region METHODS

	/// <summary>
	/// Initializes various flags depending on platform.
	/// /!\ DIFFERENCES FROM PLATFORM TO PLATFORM !
	/// </summary>
	protected abstract void Initialize();

	/// <summary> Whether or not this platform uses bundled ghosts. If user doesn't have all ghosts for a bundle in a single file, it doesn't work. </summary>
	protected abstract bool UseGhostsBundles();
	/// <summary> Sets up every bundle with its ranges. /!\ LATER MEANS SUPERIOR, so use range accumulated in reverse order, eg: Cumulative = 20pts, Marcy = 10 pts, Default = 5 pts. </summary>
	protected abstract GhostBundle[] GetAllBundles();

	/// <summary> Tells you if the current platform allows import and export, which is why I had to override it <3 </summary>
	protected abstract bool AllowImportExport();
	/// <summary> Tells you if the current platform wants ghosts to be exported with their extension (.dat) or not. Some platforms want it exported as pure byte data to a .dat file even on consoles, and Steam wants it with an extension. </summary>
	protected abstract bool ExportGhostsWithExtensions();

	/// <summary>
	/// Tells you if the current platform can display a dedicated folder in the OS's file explorer. On PC, this means it was tweaked to allow this.
	/// Consoles can't show the content of the mounted folder, but can still list the files when console mounts and informed SaveGameManager of it.
	/// </summary>
	protected abstract bool CanShowImportExportFolders();
	/// <summary> Displays the import/export folder, the one they'd have to pick their files from / drag&drop into. </summary>
	protected abstract void ShowImportExportFolders();
	/// <summary> Deletes all files in the given folder, allowing clean swambi. </summary>
	protected abstract void DeleteAllFilesFromFolder(string folder);

	/// <summary>
	/// Discovers ghost file for leaderboards as per platform-specifications, and calls lambda handler on each one discovered (before instance dispatches the list to implementations).
	/// You have to pass a buffer but it must be cleared by the user on each call ! If you want to store stuff indefinitely, pass null and we'll make a new one.
	/// </summary>
	protected abstract void DiscoverLeaderboardGhosts(ref List<GhostDataWrapper> ghosts, Action<GhostsDiscoveryResult> onFinished);
	/// <summary>
	/// Discovers additive or different ghosts from the imports, can be ghost collections (full-game runs, world record race, etc), and calls lambda handler on each one discovered (before instance dispatches the list to implementations).
	/// You have to pass a buffer but it must be cleared by the user on each call ! If you want to store stuff indefinitely, pass null and we'll make a new one.
	/// </summary>
	protected abstract void DiscoverGhostsFromImportsFolder(ref List<GhostDataWrapper> ghosts, Action<GhostsDiscoveryResult> onFinished);

	/// <summary> Returns singleton instance, or creates it. Shared across platforms ! </summary>
	private static GhostReplaysManager GetInstance()
	{
		if (s_Instance == null)
		{
			if (SteamManager.Initialized) { s_Instance = new SteamGhostsManager(); }

			else { s_Instance = new DummyGhostsManager(); }

			s_Instance.Initialize();
		}

		return s_Instance;
	}


	/// <summary> Returns true if currently busy discovering files. </summary>
	public static bool IsDiscovering() { return s_IsDiscovering; }
	/// <summary> Returns true if has discovered at least once. </summary>
	public static bool HasDiscoveredOnce() { return s_HasDiscoveredOnce; }
	/// <summary> Allows a delayed callback to call you back when discovery occurs, or if not currently discovering, calls you back immediately. </summary>
	public static void WaitUntilDiscovery(Action<GhostsDiscoveryResult> callback, bool autoDiscover = false)
	{
		if (IsDiscovering())
		{
			// If currently discovering, wait for it to end !
			s_OnDiscovery += callback;
		}
		else if (!HasDiscoveredOnce())
		{
			// If not discovering, but never discovered, wait for it to start or manually start it !

			s_OnDiscovery += callback;

			if (autoDiscover)
			{
				DiscoverAllGhosts(null);
			}
		}
		else
		{
			// If not currently discovering, and has discovered once, we can call back immediately !
			callback.SafeInvoke(s_DiscoveryResult);
		}
	}
	/// <summary> Allows a delayed callback to call you back when discovery end, or if not currently discovering, calls you back immediately. </summary>
	public static void WaitUntilNotDiscovering(Action<GhostsDiscoveryResult> callback)
	{
		if (IsDiscovering())
		{
			s_OnDiscovery += callback;
		}
		else
		{
			callback.SafeInvoke(s_DiscoveryResult);
		}
	}

	/// <summary> Marks discovery as done, store passed results and invokes all queued callbacks with params. </summary>
	private static void FinishDiscovery(GhostsDiscoveryResult result)
	{
		s_HasDiscoveredOnce = true;
		s_IsDiscovering = false;
		s_DiscoveryResult = result;
		LightfallUtilities.SafeInvokeAndNull(ref s_OnDiscovery, s_DiscoveryResult);
	}

	/// <summary> Public interface to launch discovery, takes care of all out-of-box behavior, eg. platform-specific and imports. </summary>
	public static void DiscoverAllGhosts(Action<GhostsDiscoveryResult> onFinished)
	{
		// Adds callback to discovery one-shot event ;
		s_OnDiscovery += onFinished;

		// If discovery already in progress, we stop there ;
		if (IsDiscovering()) { return; }

		// Clear cached data to allow a fresh new discovery ;
		ClearAllGhosts();

		s_IsDiscovering = true;

		///////////////


		// Bufferize common results here ;
		int numReceived = 0;
		Action<GhostsDiscoveryResult> handler = null;
		GhostsDiscoveryResult globalResult = new GhostsDiscoveryResult(true, 0, 0);
		handler = result =>
		{
			if (globalResult.isSuccess && !result.isSuccess) { globalResult.isSuccess = false; } // Any failure flags as failure ;

			globalResult.numDiscovered += result.numDiscovered;
			globalResult.numFailed += result.numFailed;

			// Wait for all to finish ;
			bool callbacksHaveFinished = ++numReceived >= 2; // 2 because we have one for leaderboard, one for imports.
			if (callbacksHaveFinished)
			{
				handler = null;
				AddGhosts(s_LeaderboardBuffer);
				AddGhosts(s_ImportsBuffer);
				FinishDiscovery(globalResult);
			}
		};

		// Launch them all ;
		s_LeaderboardBuffer.Clear();
		GetInstance().DiscoverLeaderboardGhosts(ref s_LeaderboardBuffer, handler);
		s_ImportsBuffer.Clear();
		GetInstance().DiscoverGhostsFromImportsFolder(ref s_ImportsBuffer, handler);
	}

	/// <summary> Fills given list with ghosts for given level, only if discovery was done once already. </summary>
	public static void GetGhostsForLevel(ref List<GhostDataForLevel> buffer, Action<List<GhostDataForLevel>> onResult, ELevel level, Func<GhostDataForLevel, bool> predicate = null)
	{
		if (buffer != null) { buffer.Clear(); } // We need to make sure buffer is not null, otherwise we can't clear our data but cumulative does a null check ! ;

		GetGhostsForLevelCumulative(ref buffer, onResult, level, predicate);
	}
	/// <summary> Fills or inserts in given buffer with ghosts for given level, only if discovery was done once already. </summary>
	public static void GetGhostsForLevelCumulative(ref List<GhostDataForLevel> buffer, Action<List<GhostDataForLevel>> onResult, ELevel level, Func<GhostDataForLevel, bool> predicate = null)
	{
		if (buffer == null) { buffer = new List<GhostDataForLevel>(); }

		List<GhostDataForLevel> resultBuffer = buffer;

		WaitUntilDiscovery(result =>
		{
			List<GhostDataForLevel> ghosts = s_GhostsPerLevel.GetValues(level);
			if (ghosts != null)
			{
				if (predicate == null)
				{
					resultBuffer.AddRange(ghosts);
				}
				else
				{
					for (int g = 0; g < ghosts.Count; g++)
					{
						if (predicate(ghosts[g]))
						{
							resultBuffer.Add(ghosts[g]);
						}
					}
				}
			}

			onResult.SafeInvoke(resultBuffer);
		}, true);
	}

	/// <summary> Fills given list with special ghosts ( aka full-game speed runs ), only if discovery was done once already. </summary>
	public static void GetFullSpeedRunCollections(ref List<GhostCollection> buffer, Action<List<GhostCollection>> onResult, Func<GhostCollection, bool> predicate = null)
	{
		if (buffer != null) { buffer.Clear(); } // We need to make sure buffer is not null, otherwise we can't clear our data but cumulative does a null check ! ;

		GetFullSpeedRunCollectionsCumulative(ref buffer, onResult, predicate);
	}
	/// <summary> Fills or inserts in given buffer with special ghosts ( aka full-game speed runs ), only if discovery was done once already. </summary>
	public static void GetFullSpeedRunCollectionsCumulative(ref List<GhostCollection> buffer, Action<List<GhostCollection>> onResult, Func<GhostCollection, bool> predicate = null)
	{
		if (buffer == null) { buffer = new List<GhostCollection>(); } // We need to make sure buffer is not null, otherwise we can't clear our data but cumulative does a null check ! ;

		List<GhostCollection> resultBuffer = buffer;

		WaitUntilDiscovery(result =>
		{
			if (predicate == null)
			{
				resultBuffer.AddRange(s_FullSpeedRunCollections);
			}
			else
			{
				for (int f = 0; f < s_FullSpeedRunCollections.Count; f++)
				{
					if (predicate(s_FullSpeedRunCollections[f]))
					{
						resultBuffer.Add(s_FullSpeedRunCollections[f]);
					}
				}
			}

			onResult.SafeInvoke(resultBuffer);
		}, true);
	}

	/// <summary> Exports ghost to disk, sends result to caller. </summary>
	public static void ExportGhost(GhostDataForLevel ghost, Action<ESaveResult> onResult)
	{
		if (!GetInstance().AllowImportExport()) { onResult.SafeInvoke(ESaveResult.AccessDenied); return; }
		if (ghost == null || !ghost.HasGhostData()) { onResult.SafeInvoke(ESaveResult.BadBufferData); return; }

		ExportGhostRaw(new GhostDataWrapper(ghost, false), onResult);
	}
	/// <summary> Exports ghost collection to disk, sends result to caller. </summary>
	public static void ExportGhostCollection(GhostCollection collection, Action<ESaveResult> onResult)
	{
		if (!GetInstance().AllowImportExport()) { onResult.SafeInvoke(ESaveResult.AccessDenied); return; }
		if (collection == null || !collection.HasValidData()) { onResult.SafeInvoke(ESaveResult.BadBufferData); return; }

		ExportGhostRaw(new GhostDataWrapper(collection, false), onResult);
	}
	/// <summary> Exports wrapped ghost to disk, sends result to caller. </summary>
	private static void ExportGhostRaw(GhostDataWrapper wrapper, Action<ESaveResult> onResult)
	{
		// Getting data to save ;
		byte[] data = wrapper.GetBytes(31);
		if (data == null) { onResult.SafeInvoke(ESaveResult.BadBufferData); return; }

		// Generating file name ;
		string localPath = GHOST_EXPORT_FOLDER + wrapper.GetFileName(GetInstance().ExportGhostsWithExtensions());

		////////////////////////

		// Actually saving file to device ;
		SaveGameManager.SaveRawFile(localPath, data, onResult);
	}
	/// <summary>
	/// Returns the full path of an exported ghost. Does NOT ! mean it has been exported, nor even that it exists !
	/// Use it for player information, eg. "see exported file at ...".
	/// </summary>
	public static string GetGhostExportPath(GhostDataWrapper ghost)
	{
		if (ghost == null) { return string.Empty; }

		s_BufferInput.Recycle(GHOST_EXPORT_FOLDER);
		s_BufferInput.Append(ghost.GetFileName(GetInstance().ExportGhostsWithExtensions()));
		if (!SaveGameManager.AppendToPersistentData(s_BufferInput, ref s_BufferResult)) { return string.Empty; }

		return s_BufferResult.ToString();
	}

	/// <summary> Allows knowing if current platform supports import/export with GetInstance().AllowImportExport(), safe-uses instance, meaning it will create it if it doesn't exist. </summary>
	public static bool IsImportExportAllowed() { return (GetInstance().AllowImportExport()); }
	/// <summary> Allows knowing if current platform supports import/export with GetInstance().ExportGhostsWithExtensions(), safe-uses instance, meaning it will create it if it doesn't exist. </summary>
	public static bool ExportsWithExtension() { return (GetInstance().ExportGhostsWithExtensions()); }

	/// <summary> Allows knowing if the platform supports importing files, by calling CanShowImportExportFolder after testing general export allowance. </summary>
	public static bool CanShowFolders() { return (IsImportExportAllowed() && GetInstance().CanShowImportExportFolders()); }
	/// <summary> Display the import/export folder, the one they'd have to pick their files from / drag&drop into. </summary>
	public static void DisplayImportExportFolders()
	{
		if (CanShowFolders()) { GetInstance().ShowImportExportFolders(); }
	}

	/// <summary> Deletes all files from the import folder. </summary>
	public static void EmptyImportFolder()
	{
		if (IsImportExportAllowed())
		{
			s_BufferInput.Recycle(GHOST_IMPORT_FOLDER);
			if (SaveGameManager.AppendToPersistentData(s_BufferInput, ref s_BufferResult)) { GetInstance().DeleteAllFilesFromFolder(s_BufferResult.ToString()); }
		}
		else
		{
#if DEBUG
			Debug.LogError("GhostReplaysManager::EmptyImportFolder -> Platform does not support. Can't empty it ! ");
#endif
		}
	}
	/// <summary> Deletes all files from the export folder. </summary>
	public static void EmptyExportFolder()
	{
		if (IsImportExportAllowed())
		{
			s_BufferInput.Recycle(GHOST_EXPORT_FOLDER);
			if (SaveGameManager.AppendToPersistentData(s_BufferInput, ref s_BufferResult)) { GetInstance().DeleteAllFilesFromFolder(s_BufferResult.ToString()); }
		}
		else
		{
#if DEBUG
			Debug.LogError("GhostReplaysManager::EmptyExportFolder -> Platform does not support. Can't empty it ! ");
#endif
		}
	}

	/// <summary> Adds a ghost to the list of ghosts controlled and used by this instance. </summary>
	public static void AddGhost(GhostDataWrapper ghost)
	{
		if (ghost == null || !ghost.HasValidData()) { return; }

		// Full game runs ( aka special ghosts / collections ) ;
		if (ghost.isCollection)
		{
			s_FullSpeedRunCollections.AddIfUnique(ghost.collection);
		}
		// Single ghosts ;
		else
		{
			s_GhostsPerLevel.AddValueIfUnique(ghost.ghost.level, ghost.ghost);
		}
	}
	/// <summary> Adds given ghosts to the list of ghosts controlled and used by this instance. </summary>
	public static void AddGhosts(List<GhostDataWrapper> ghosts)
	{
		if (ghosts == null) { return; }

		for (int g = 0; g < ghosts.Count; g++)
		{
			if (ghosts[g] == null || !ghosts[g].HasValidData()) { continue; }

			// Full game runs ( aka special ghosts / collections ) ;
			if (ghosts[g].isCollection)
			{
				s_FullSpeedRunCollections.AddIfUnique(ghosts[g].collection);
			}
			// Single ghosts ;
			else
			{
				s_GhostsPerLevel.AddValueIfUnique(ghosts[g].ghost.level, ghosts[g].ghost);
			}
		}
	}

	/// <summary> Erases all cached ghosts data and flag current discovery as unfinished. Will be automatically run at init of GetGhosts(). </summary>
	public static void ClearAllGhosts()
	{
		WaitUntilNotDiscovering(result =>
		{
			s_HasDiscoveredOnce = false;
			s_GhostsPerLevel.Clear();
			s_FullSpeedRunCollections.Clear();
		});
	}
	/// <summary>
	/// Clears all cached ghosts data ( only if a discovery occured before, otherwise would have no effect anyway ) matching given predicate and flag current discovery as unfinished.
	/// Will be automatically run at init of GetGhosts().
	/// </summary>
	public static void ClearGhosts(Func<GhostDataForLevel, bool> predicate)
	{
		if (predicate == null) { ClearAllGhosts(); return; }

		WaitUntilNotDiscovering(result =>
		{
			foreach (KeyValuePair<ELevel, List<GhostDataForLevel>> pair in s_GhostsPerLevel)
			{
				for (int g = 0; g < pair.Value.Count; g++)
				{
					if (predicate(pair.Value[g]))
					{
						pair.Value.RemoveAt(g--);
					}
				}
			}
		});
	}

	/// <summary> Setting this to true will redirect predicate to FALSE, so in case that's what you want, explicitly pass it to true, it will not automatically make GetRival succeed. </summary>
	public static void RematchRival() { s_WantsToRematchRival = true; }
	/// <summary> Setting this to false will not clear the set ghost, it will still respond to GetRival ; only RematchRival changes this behavior. </summary>
	public static void StopRematchingRival() { s_WantsToRematchRival = false; }

	/// <summary> An acceptable rival (with valid ghost data) is set as rival, epxired after level is unloaded. If given ghost is not valid or if null is passed, no rival is summoned. </summary>
	public static void SetRival(GhostDataForLevel ghost)
	{
		if (Singletons.levelManager != null)
		{
			Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
		}

		if (ghost == null || !ghost.HasGhostData())
		{
			s_IsRivalValid = false;
			s_Rival = null;
		}
		else
		{
			s_IsRivalValid = true;
			s_Rival = ghost;

			if (Singletons.levelManager != null)
			{
				Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;
			}
		}
	}
	/// <summary> Asks for any rival as long as it hasn't been unloaded. Returns true if any ghost is currently set as rival AND have valid data in it. </summary>
	public static bool GetRival(out GhostDataForLevel ghost)
	{
		ghost = s_Rival;
		return (
			   (s_IsRivalValid || s_WantsToRematchRival)
			&& (ghost != null)
			&& ghost.HasGhostData()
		);
	}
	/// <summary>  Asks for any rival, regardless of wether or not it is down after level was unloaded, but only if the following rules are enforced :
	/// - Some rival must be set ( not empty ) ;
	/// - That rival must have valid ghost data. </summary>
	public static bool GetRivalEventAfterLevelUnloaded(out GhostDataForLevel ghost)
	{
		ghost = s_Rival;
		return ghost != null && ghost.HasGhostData();
	}

	/// <summary> A collection of ghosts for full-speed runs with valid data is set as rival, and is automatically flagged as inacceptable at the end of the run. Passing null clears the data. </summary>
	public static void SetRivalsForFullSpeedRun(GhostCollection ghosts)
	{
		GameMode.onGlobalRunFinished -= OnFullSpeedRunFinished;

		if (ghosts == null || !ghosts.HasValidData())
		{
			s_IsFullRunRivalValid = true;
			s_FullRunRivals = null;
		}
		else
		{
			s_IsFullRunRivalValid = true;
			s_FullRunRivals = ghosts;

			GameMode.onGlobalRunFinished += OnFullSpeedRunFinished;
		}
	}

	/// <summary> Asks for any rival for a full-speed run as long as it hasn't been unloaded. Returns true if any ghost is currently set as rival AND have valid data in it. </summary>
	public static bool GetRivalsForFullSpeedRun(out GhostCollection ghosts)
	{
		ghosts = s_FullRunRivals;
		return ((s_IsFullRunRivalValid || s_WantsToRematchRival) && ghosts != null && ghosts.HasValidData());
	}
	/// <summary> Asks for any rival for a full-speed run, even if the run was completed, as long as it hasn't been unloaded. Returns true if any ghost is currently set as rival AND have valid data in it. </summary>
	public static bool GetRivalsForFullRunEvenAfterRunCompleted(out GhostCollection ghosts)
	{
		ghosts = s_FullRunRivals;
		return ((ghosts != null && ghosts.HasValidData()));
	}

	/// <summary> Asks for any rival for a full-speed level as long as it hasn't been unloaded. Returns true if any ghost is currently set as rival AND have valid data in it. </summary>
	public static bool GetRivalForFullSpeedRun(ELevel level, out GhostDataForLevel ghost)
	{
		if (s_FullRunRivals == null) { ghost = null; return false; }

		ghost = s_FullRunRivals.GetGhost(level);
		return ((s_IsFullRunRivalValid || s_WantsToRematchRival) && ghost != null && ghost.HasGhostData());
	}
	/// <summary> Asks for any rival for a full-speed level, even if the run was completed, as long as it hasn't been unloaded. Returns true if any ghost is currently set as rival AND have valid data in it. </summary>
	public static bool GetRivalForFullRunEvenAfterRunCompleted(ELevel level, out GhostDataForLevel ghost)
	{
		if (s_FullRunRivals == null) { ghost = null; return false; }

		ghost = s_FullRunRivals.GetGhost(level);
		return (ghost != null && ghost.HasGhostData());
	}

	private static void OnLevelUnloaded()
	{
		if (Singletons.levelManager != null)
		{
			// Check for correct generic level type ;
			if ((int)Singletons.levelManager.currentLevel != 0
				&& Singletons.levelManager.currentLevel != ELevel.Max
				&& Singletons.levelManager.currentLevel != ELevel.SplashScreen
				)
			{
				// Unsub ;
				Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;

				// Clear data ;
				s_IsRivalValid = false;
			}
		}
		else { s_IsRivalValid = false; } // If level manager is null, we can consider rival is already expired ( because no level at all... ) ;
	}
	private static void OnFullSpeedRunFinished(float timer, float speedBest)
	{
		GameMode.onGlobalRunFinished -= OnFullSpeedRunFinished;
		s_IsFullRunRivalValid = false;
	}

	/// <summary> Specific check for bundle uploads ( aka replays ) enabled/disabled. </summary>
	public static bool AreGhostsBundled() { return (GetInstance().UseGhostsBundles()); }
	/// <summary> Iterates over all declared bundles to find the highest max file size for upload ( defined in level configs, aka MaxGhostSizeForUpload per level ). </summary>
	public static int GetMaxGhostBundleSizeForUpload()
	{
		int max = 0;

		GhostBundle[] allBundles = GetInstance().GetAllBundles();
		for (int b = 0; b < allBundles.Length; b++)
		{
			int thisMaxSize = allBundles[b].GetMaxSizeForUpload();
			if (thisMaxSize > max) { max = thisMaxSize; }
		}

		return max;
	}

	/// <summary> Queries the array of bundles for each leaderboard to put all ghosts from range into given list, and returns the bundle info. </summary>
	public static GhostBundleInfo GetGhostsFromBundleForLeaderboard(ref List<GhostDataWrapper> ghosts, ELeaderboardId leaderboard, bool cumulative = false)
	{
		GhostBundleInfo info = GetGhostBundle(leaderboard);
		if (info.IsValid()) { info.bundle.GetGhosts(ref ghosts, cumulative); }
		return info;
	}
	/// <summary> Queries all bundles for the given leaderboard and returns a container when found, or an empty container if not found. </summary>
	public static GhostBundleInfo GetGhostBundle(ELeaderboardId leaderboard)
	{
		GhostBundle[] bundles = GetInstance().GetAllBundles();
		for (int b = 0; b < bundles.Length; b++)
		{
			if (bundles[b].Contains(leaderboard)) { return new GhostBundleInfo(b, bundles[b], bundles); }
		}

		return new GhostBundleInfo(-1, null, bundles);
	}
	/// <summary> Queries the specified bundle and returns a container when found, or an empty container if not found. </summary>
	public static GhostBundleInfo GetGhostBundle(int index)
	{
		GhostBundle[] bundles = GetInstance().GetAllBundles();
		if (index < 0 || index >= bundles.Length) { return new GhostBundleInfo(index, null, bundles); }
		return new GhostBundleInfo(index, bundles[index], bundles);
	}

	/// <summary> Returns the ghost associated to the given leaderboard. Data is not checked to be valid ever ! </summary>
	public static GhostDataWrapper GetGhostForLeaderboard(ELeaderboardId leaderboard)
	{
		LeaderboardData data = ELeaderboardsMap.GetData(leaderboard);
		if (data != null)
		{
			if (ELevelsMap.IsFullSpeedRun(data.AssociatedLevel()))
			{
				return new GhostDataWrapper(Singletons.saveGame.stats.GetFullSpeedRunGhosts(data.Difficulty(), data.IsAnyPercentage()), true);
			}
			else
			{
				return new GhostDataWrapper(Singletons.saveGame.GetGhostForLevel(data.AssociatedLevel(), data.Difficulty(), data.IsAnyPercentage()), true);
			}
		}

		return null;
	}

	/// <summary> Bufferizes results, interfaces with SaveGame - only works for files directly in the root of import, does not search recursively ! ( into subfolders ) </summary>
	protected static void DiscoverFilesInImportsFolderOnPC(ref List<GhostDataWrapper> ghosts, Action<GhostsDiscoveryResult> onResult)
	{
		// Bufferize common results here ;
		GhostsDiscoveryResult result = new GhostsDiscoveryResult(true, 0, 0);

		// If import/export is not allowed, we report a failure ;
		if (!GetInstance().AllowImportExport()) { result.isSuccess = false; onResult.SafeInvoke(result); return; }

		// First, we obtain absolute path to import folder in system memory ;
		{
			// Pre-generated what we want... ;
			s_BufferInput.Recycle(GhostReplaysManager.GHOST_IMPORT_FOLDER);

			// Computed persistent data path for us ;
			if (!SaveGameManager.AppendToPersistentData(s_BufferInput, ref s_BufferResult)) { result.isSuccess = false; onResult.SafeInvoke(result); return; }
		}



		// We need full absolute path, because .net requires it ;
		string absoluteImportPath = s_BufferResult.ToString();

		///////

		if (!Directory.Exists(absoluteImportPath))
		{
			try
			{
				Directory.CreateDirectory(absoluteImportPath);
			}
			catch (Exception)
			{
				result.isSuccess = false;
				onResult.SafeInvoke(result);
				return;
			}
		}

		///////

		// Unsure it is not null ;
		if (ghosts == null) { ghosts = new List<GhostDataWrapper>(); }

		List<GhostDataWrapper> buffer = ghosts;

		// Check which files are in there ;
		string[] files;
		try
		{
			files = Directory.GetFiles(absoluteImportPath, "*.dat");
		}
		catch (Exception) // If failed to find files on disk, we abort with failure ;
		{
			result.isSuccess = false;
			onResult.SafeInvoke(result);
			return;
		}

		///////

		// Transform full path into relative path to use with SaveGameManager ;
		for (int f = 0; f < files.Length; f++)
		{
			s_BufferInput.Recycle(files[f]);

			if (!SaveGameManager.AbsolutePathToPersistentDataRelativePath(s_BufferInput, ref s_BufferResult))
			{
				files[f] = string.Empty;    // Make it invalid ;
				continue;
			}

			files[f] = s_BufferResult.ToString();
		}



		///////

		// Iterate over all files to load them into memory ;
		int numCallbacks = files.Length;
		int numReceived = 0;
		Action<ELoadResult, byte[]> handler = null;
		handler = (loadResult, loadData) =>
		{
			bool success = true;    // We consider success unless proven otherwise, ghosts with legacy version will be loaded as erroneous and counted here, to allow friendlier error messaging to the player ;

			// Parse valid results ;
			if (loadResult == ELoadResult.Success && loadData != null)
			{
				GhostDataWrapper gdw = new GhostDataWrapper(loadData);
				if (gdw.HasValidData()) { buffer.Add(gdw); }
				else { success = false; } // If file is corrupted, count as mistake ;
			}
			else { success = false; }

			if (success) { result.numDiscovered++; }
			else { result.numFailed++; }

			// Callback all files, wether they succeeded or failed ;
			bool isFinished = ++numReceived >= numCallbacks;
			if (isFinished)
			{
				handler = null;
				onResult.SafeInvoke(result);
			}
		};

		if (files.Length > 0)
		{
			// Load all files which matched search ;
			for (int f = 0; f < files.Length; f++)
			{
				SaveGameManager.LoadRawFile(files[f], handler);
			}
		}
		else // If no files found, we invoke onResult ourselves since Load won't be called and no callback will come ;
		{
			onResult.SafeInvoke(result);
		}
	}
	/// <summary> Deletes all files in the given folder, allowing clean swambi. Only works with files, not directories ! </summary>
	protected static void EmptyFolderOnPC(string folder)
	{
		if (!Directory.Exists(folder)) { return; }

		try
		{
			string pattern = "*.dat";
			string[] matchingFiles = Directory.GetFiles(folder, pattern);
			int fails = 0;
			for (int f = 0; f < matchingFiles.Length; f++)
			{
				try
				{
					File.Delete(matchingFiles[f]);
				}
				catch (Exception) { fails++; continue; }
			}

			if (fails >= matchingFiles.Length && matchingFiles.Length > 0) { throw new System.Exception("Failed to delete any file at all."); }
		}
		catch (Exception)
		{
		}
	}
	/// <summary> Shows folder on PC, to allow easy drag&drop-ing. </summary>
	protected static void ShowImportExportFolderOnPC()
	{
		// We want to get full directory path ;
		s_BufferInput.Recycle(GhostReplaysManager.GHOST_ROOT_FOLDER);
		if (!SaveGameManager.AppendToPersistentData(s_BufferInput, ref s_BufferResult)) { return; }

		// Conversion to prevent explorer issue ;
		s_BufferResult.ReplaceInPlace("/", "\\");

		// Convert to SO string ;
		string path = s_BufferResult.ToString();

		// Protect in case it doesn't work ;
		try
		{
			// Show folder ;
			System.Diagnostics.Process.Start("explorer.exe", "/root," + path);
		}
		catch (Exception)
		{
		}
	}


	#endregion

	#region DATA

	/// <summary> Root directory containing both exports and imports folders. </summary>
	public const string GHOST_ROOT_FOLDER = "GhostReplays/";
	/// <summary> Import directory containing ghosts to import. </summary>
	public const string GHOST_IMPORT_FOLDER = "GhostReplays/Imports/";
	/// <summary> Export directory containing ghosts to export. </summary>
	public const string GHOST_EXPORT_FOLDER = "GhostReplays/Exports/";

	/// <summary> Whether or not ghost bundles are cumulative by default, aka bundles are cumulative should bundles ranges overlap, or should the biggest range erase the smallest ones. </summary>
	public const bool ARE_GHOST_BUNDLES_CUMULATIVE_BY_DEFAULT = false;


	/// <summary> Static instance for implementations ( which have to implement it themselves as static because obselete sucks ). </summary>
	private static GhostReplaysManager s_Instance;

	/// <summary> Register for response callbacks, clear after each call of the discovery method. /!\ Discovery method can't be customized !  </summary>
	private static Action<GhostsDiscoveryResult> s_OnDiscovery;

	/// <summary> Whether or not currently discovering. </summary>
	private static bool s_IsDiscovering = false;
	/// <summary> Whether or not has discovered at least once and thus if new registered subs can get callback immediately or not. </summary>
	private static bool s_HasDiscoveredOnce = false;
	/// <summary> Data stored between uses of WaitUntil... methods, for late binding-callback ; defaults to "successfuly". </summary>
	private static GhostsDiscoveryResult s_DiscoveryResult = new GhostsDiscoveryResult(true, 0, 0);

	/// <summary> A container to store levels referenced with many ghosts, like: Cumulative = [A=40, B=150€, C=100ps]. </summary>
	private static MultiMap<ELevel, GhostDataForLevel> s_GhostsPerLevel = new MultiMap<ELevel, GhostDataForLevel>();
	/// <summary> A container to store special ghosts, as a collection. </summary>
	private static List<GhostCollection> s_FullSpeedRunCollections = new List<GhostCollection>();

	/// <summary> A static buffer to bufferize results of leaderboards discovery before dispatching them to interface, but after platform-specific implementation allows pooling. </summary>
	private static List<GhostDataWrapper> s_LeaderboardBuffer = new List<GhostDataWrapper>();
	/// <summary> A static buffer to bufferize results of imports discovery before dispatching them to interface, but after platform-specific implementation allows pooling. </summary>
	private static List<GhostDataWrapper> s_ImportsBuffer = new List<GhostDataWrapper>();

	/// <summary> Whether or not player wants to rematch rival the next session, which automatically resets at unload or discard. </summary>
	private static bool s_WantsToRematchRival = false;

	/// <summary> Stored full-speed (aka collection' rival) gost ; also controls isFullSpeedRunRivalValid's auto-behavior. </summary>
	private static GhostCollection s_FullRunRivals = null;

	/// <summary> Whether or not full-run ghost rival should be considered valid, aka not after the run has finished. </summary>
	private static bool s_IsFullRunRivalValid = false;

	/// <summary> Stored rival ghost ; also controls IsRivalValid's auto-behavior. </summary>
	private static GhostDataForLevel s_Rival = null;

	/// <summary> Whether or not rival should be considered valid, aka not after unload. </summary>
	private static bool s_IsRivalValid = false;

	// Buffer to bufferize strings during import and export ;
	private static BishopStringUtilities.OptimizedSingleString s_BufferInput = new BishopStringUtilities.OptimizedSingleString(128);
	private static BishopString s_BufferResult = new BishopString(128);

	#endregion
}
