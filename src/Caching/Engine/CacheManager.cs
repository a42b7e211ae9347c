/*
 * Keeps a sharded in-memory cache whose entries are keyed by a qid plus a ccid, with a per-shard
 * index from each qid to its ccids so that all entries of a qid can be refreshed or removed
 * together. The static constructor sets the shard count from the processor count and settings,
 * picks a folder for the fatal-error log, and builds one PCache and one index dictionary per
 * scaled shard. Each public operation hashes the qid to a shard and updates that shard's index
 * under a lock on the index dictionary. It then acts on the PCache at the same position. Expired
 * entries come back through OnItemRemoved, and domain unload stops the worker threads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using IxriLin.Caching;
using IxriLin.Comet;

#pragma warning disable 1591

namespace Caching.Engine
{
	/// <summary> Static class with private data of system.</summary>
	internal static class CacheManager
	{
		/// <summary>
		/// One PCache per scaled shard; position i pairs with keyIndexes[i].
		/// </summary>
		public static List<PCache> caches;
	
		/// <summary>
		/// Per shard, maps each qid to the ccids inserted under it; each dictionary is also the
		/// lock for its shard.
		/// </summary>
		internal static List<Dictionary<string, List<string>>> keyIndexes;

		/// <summary>
		/// WriteLog locks on this list so one message is written at a time.
		/// </summary>
		internal static List<string> logLines;
		
		/// <summary>
		/// Folder, ending in "/", where WriteLog appends FatalErrors.log; empty turns logging off.
		/// </summary>
		internal static string cachePath;
		
		/// <summary>
		/// -1 means not yet set; Initialize stores a positive value.
		/// </summary>
		private static Int32 shardCount;
		
		/// <summary>
		/// shardCount times DefaultShards once stored, -1 before that.
		/// </summary>
		private static Int32 scaledShardCount;
		
		private static Object shardLock;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Int32 GetShardCount()
		{
			// The static constructor has already run Initialize, so this normally just returns the
			// stored count.
			if(shardCount<=0)
			{
				lock(shardLock)
				{
					if(shardCount<0)
					{
						Initialize();
						// For example, 10 shards scale to 20 cache and index pairs.
						scaledShardCount=shardCount*DefaultShards;
					}
				}
			}
			return shardCount;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Int32 GetScaledShardCount()
		{
			if(scaledShardCount<0)
			{
				// While the scaled count is unset, it is computed on each call, for example 10 * 2
				// = 20.
				return GetShardCount()*DefaultShards;
			}
			return scaledShardCount;
		}
		
		/// <summary>
		/// Multiplier from shard count to the number of PCache and index pairs.
		/// </summary>
		internal const Int32 DefaultShards=2;
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		static CacheManager()
		{
			// Fields are set before Initialize runs, because it locks shardLock and adds to
			// keyIndexes.
			Bootstrap.InliningGuard.Prime();
			shardCount=-1;
			shardLock=new Object();
			scaledShardCount=-1;
			logLines=new List<String>();
			keyIndexes=new List<Dictionary<string,List<string>>>();
			cachePath=string.Empty;
			lock(shardLock)
			{
				Initialize();
			}
			IxriLin.Comet.CometSettings.LoadHandlersQuietly();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void Initialize()
		{
			// Returns at once when a count is already set, so a repeat call neither rebuilds the
			// caches nor subscribes the handlers again.
			if(shardCount>0)return;
			Int32 cpuCount;
			try 
			{
				cpuCount=GetProcessorCount();
				// Traced: 1 processor gives 2; with no license key, 8 gives 24, 16 gives 48 capped
				// to 30, and 2 or 3 give 10; with a key, any count of 2 or more gives 10.
				if (cpuCount<= 1)
				{
					shardCount = 2;
				}
				else 
				{
					CometSettings.LoadFromAppSettings();
					if (string.IsNullOrEmpty(Comet.Runtime.CometRuntime.LicenseKey))
					{
						if (cpuCount >= 4)
						{
							shardCount = cpuCount * 3;
							if (shardCount > 30) shardCount =30; 
						}
						else
						{
							shardCount = 10;
						}
					}
					else if (cpuCount >= 2)
					{
						shardCount = 10;
					}
				}
			}
			catch (Exception) 
			{
				// A failed read still sets a count, as for a single processor, so that GetShardCount
				// does not run Initialize again.
				shardCount = 2;
			}
			// The prefixed setting wins, then "LogsFile"; the value "Default" maps to a folder
			// under App_Data.
			String logsFolder= System.Configuration.ConfigurationSettings.AppSettings["IxriLin.LogsFile"];
			if(logsFolder==null)
			{
				logsFolder=System.Configuration.ConfigurationSettings.AppSettings["LogsFile"];
			}
			if(logsFolder=="Default")
			{
				logsFolder="~/App_Data/IxriLinLogs";
			}
			if(logsFolder!=null)
			{
				try 
				{
					// An existing folder is used as given. Otherwise it is made relative to the
					// application path; for example "~/logs" becomes "logs/" appended to that
					// path.
					if(System.IO.Directory.Exists(logsFolder))
					{
						cachePath=logsFolder;
						if(!cachePath.EndsWith("/")){cachePath+="/";}
					}
					else
					{
						if(logsFolder.StartsWith("~"))
						{
							logsFolder=logsFolder.Substring(1,logsFolder.Length-1);
						}
						if(!logsFolder.EndsWith("/") && !logsFolder.EndsWith(@"\"))
						{
							logsFolder+="/";
						}
						if(logsFolder.StartsWith("/") || logsFolder.StartsWith(@"\"))
						{
							logsFolder=logsFolder.Substring(1,logsFolder.Length-1);
						}
						cachePath=IxriLin.Comet.CometWorker.GetApplicationPath()+logsFolder;
					}
				}
				catch (Exception) 
				{
					// If checking the folder throws, the raw setting is used with a trailing
					// slash.
					cachePath=logsFolder;
					if(!cachePath.EndsWith("/")){cachePath+="/";}
				}
			}
			else
			{
				cachePath=string.Empty;
			}
			caches=new List<PCache>();
			// scaledShardCount may still be -1 here, so the loop bound is computed from
			// shardCount.
			for(int sub=0;sub<GetScaledShardCount();sub++)
			{
				// Each PCache reports removals to OnItemRemoved.
				caches.Add(new PCache { OnItemRemoved = new CachedItemRemovedCallback(OnItemRemoved) });
				keyIndexes.Add(new Dictionary<string, List<string>>());
			}
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Appends the stack trace of the unhandled exception to the fatal log.
			WriteLog("Alert: Application has been terminated by force!..."+Environment.NewLine+((Exception)e.ExceptionObject).StackTrace);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void OnDomainUnload(object sender, EventArgs e)
		{
			try
			{
				// Script sending is suspended first, then the client is stopped and the worker
				// threads are aborted; each step swallows its own failure so the rest still run.
				Scripting.ClientScriptSender.IsSuspended=true;
				if(CometSessions.CometClientManager.Client!=null)
				{
					try {CometSessions.CometClientManager.Client.Stop();}catch{}
				}
				foreach (Thread th in Workers.PollingWorker.Threads)
				{
					try{th.Abort();}catch{}
				}
				foreach (Thread th in Comet.CometListener.WorkerThreads)
				{
					try{th.Abort();}catch{}
				}
				foreach (Thread th in Dispatch.MessageDispatcher.Workers)
				{
					try{th.Abort();}catch{}
				}
				var pendingWrites = Scripting.ClientScriptSender.GetPendingWriteCount();
				// Logged only when more than one write is pending.
				if(pendingWrites>1)
				{
					WriteLog("Alert: Application has been terminated. Used memory during execution:"+pendingWrites.ToString());
				}
			}
			catch{}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteLog(string message)
		{
			// With no log folder, messages are dropped.
			if(cachePath==string.Empty)return;
			// Each message is prefixed with the local date and time.
			message=DateTime.Now.ToLongDateString()+" "+DateTime.Now.ToLongTimeString()+" Message:"+Environment.NewLine+message+Environment.NewLine;
			lock(logLines)
			{
				try
				{
					// The file is opened for append with no sharing; a failure is only reported to
					// an attached debugger.
					using(var fstrm=new FileStream(cachePath+"FatalErrors.log",FileMode.Append,FileAccess.Write,FileShare.None,8,FileOptions.None))
					{
						var strmData=CometSettings.SerializationEncoding.GetBytes(message);
						fstrm.Write(strmData,0,strmData.Length);
						fstrm.Close();
					}
				}
				catch(Exception ex)
				{
					if(Debugger.IsAttached)Debugger.Log(1,string.Empty,"ERROR WHILE WRITING FATAL LOGS! "+ex.Message+"!!! STOPPING!");					
				}
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void SetCachePath(String path)
		{
			// A null path throws; the stored path always ends in "/".
			String trimmedPath=path.Trim();
			if(!trimmedPath.EndsWith("/")){trimmedPath+="/";}
			cachePath=trimmedPath;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetCachePath()
		{
			return cachePath;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void InsertSliding(string qid,string ccid, object data,TimeSpan expiresAfter)
		{
			// The shard depends on the qid alone, so all ccids of one qid share a PCache and an
			// index.
			var cacheSub=Hashing.KeyHashing.GetBucketIndex(qid);
			lock(keyIndexes[cacheSub])
			{
				if(!keyIndexes[cacheSub].ContainsKey(qid))
				{
					keyIndexes[cacheSub].Add(qid,new List<string>());
				}
				// Adding the same ccid twice puts a duplicate into the list; the cache entry key
				// is qid, DecryptString(19352), ccid.
				keyIndexes[cacheSub][qid].Add(ccid);
			}
			// If Insert throws, the value is stored through the indexer with no expiry argument.
			try
			{
				caches[cacheSub].Insert(qid+Licensing2.NativeHelper.DecryptString(19352)+ccid,data,expiresAfter);
			}
			catch {caches[cacheSub][qid+Licensing2.NativeHelper.DecryptString(19352)+ccid]=data;}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void InsertAbsolute(string qid,string ccid, object data,DateTime expiresAt)
		{
			var cacheSub=Hashing.KeyHashing.GetBucketIndex(qid);
			lock(keyIndexes[cacheSub])
			{
				if(!keyIndexes[cacheSub].ContainsKey(qid))
				{
					keyIndexes[cacheSub].Add(qid,new List<string>());
				}
				keyIndexes[cacheSub][qid].Add(ccid);
			}
			try
			{
				// Same as InsertSliding, but the entry expires at a fixed time.
				caches[cacheSub].Insert(qid+Licensing2.NativeHelper.DecryptString(19352)+ccid,data,expiresAt);
			}
			catch {caches[cacheSub][qid+Licensing2.NativeHelper.DecryptString(19352)+ccid]=data;}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool RemoveItem(string qid,string ccid)
		{
			var cacheSub=Hashing.KeyHashing.GetBucketIndex(qid);
			// Returns false without touching the cache if the qid is unknown or the ccid is not
			// listed; only one listed copy of the ccid is removed.
			lock(keyIndexes[cacheSub])
			{
				List<string> ccids;
				keyIndexes[cacheSub].TryGetValue(qid,out ccids);
				if(ccids==null)return false;
				if(!ccids.Remove(ccid))return false;
			}
			Object obj;
			// The cache entry is removed after the index lock is released.
			caches[cacheSub].RemoveNoEvent(qid+Licensing2.NativeHelper.DecryptString(19352)+ccid,out obj);
			try
			{
				if(obj!=null)
				{
					// Any public Dispose found by reflection is called; if it throws, the qid goes
					// onto FailureRegistry.disposeNeeded.
					MethodInfo methodInfo=obj.GetType().GetMethod("Dispose");
					if (methodInfo != null)
					{
						methodInfo.Invoke(obj, null);
					}
				}
			}
			catch (Exception)
			{
				lock (Server.FailureRegistry.disposeNeeded)
				{
					Server.FailureRegistry.disposeNeeded.Add(qid);
				}
			}
			// True even when no cache entry was found.
			return true;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void RemoveDependencies(string qid)
		{
			var cacheSub=Hashing.KeyHashing.GetBucketIndex(qid);
			lock(keyIndexes[cacheSub])
			{
				// Refreshes the sliding expiry of every listed entry while holding the lock; the
				// index is left unchanged.
				keyIndexes[cacheSub].TryGetValue(qid,out List<string> ccids);
				if(ccids!=null)
				{
					foreach(var ccid in ccids)
					{
						caches[cacheSub].RefreshSliding(qid+Licensing2.NativeHelper.DecryptString(19352)+ccid);
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void RemoveKey(string qid)
		{
			// The ccids are copied and the qid dropped inside the lock, so entries are removed
			// outside it.
			string[] ccids = null;
			var cacheSub=Hashing.KeyHashing.GetBucketIndex(qid);
			lock(keyIndexes[cacheSub])
			{
				keyIndexes[cacheSub].TryGetValue(qid,out List<string> indexedCcids);
				if (indexedCcids != null)
				{
					ccids = indexedCcids.ToArray();
				}
				keyIndexes[cacheSub].Remove(qid);
			}
			if (ccids == null)
			{
				return;
			}
			foreach (string ccid in ccids)
			{
				try
				{
					caches[cacheSub].RemoveNoEvent(qid + Licensing2.NativeHelper.DecryptString(19352) + ccid,out Object obj);
					if(obj!=null)
					{
						MethodInfo methodInfo = obj.GetType().GetMethod("Dispose");
						if (methodInfo != null)
						{
							methodInfo.Invoke(obj, null);
						}
					}
				}
				catch (Exception)
				{
					// A failure on one ccid does not stop the rest, so the qid may be added once
					// for each failed ccid.
					lock (Server.FailureRegistry.disposeNeeded)
					{
						Server.FailureRegistry.disposeNeeded.Add(qid);
					}
				}
			}
		}
				
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void OnItemRemoved(string key, object value, CachedItemRemovedReason reason)
		{
			// Only removals caused by expiry are handled.
			if (reason == CachedItemRemovedReason.Expired)
			{
				// The key has the form qid, DecryptString(19352), ccid, so the first part is the qid.
				string[] keyParts = key.Split(new string[] { Licensing2.NativeHelper.DecryptString(19352) }, StringSplitOptions.None);
				string qid = keyParts[0];
				var cacheSub=Hashing.KeyHashing.GetBucketIndex(qid);
				bool indexed = false;
				// The lock is held only for the lookup; the expired ccid stays listed in the
				// index.
				lock(keyIndexes[cacheSub])
				{
					if (keyIndexes[cacheSub].ContainsKey(qid))
					{
						indexed = true;
					}
				}
				if (indexed)
				{
					// Logs only when LogClientScripts is set, then registers the qid with
					// "FORCE_DISPOSE".
					if(CometSettings.LogClientScripts)CacheLogging.CacheLogger.AppendLog(qid, "FORCED DISPOSE ON DIFFERENT THREAD", "OBJECT WAS NOT DISPOSED BY ITS CREATOR THREAD. " + Environment.NewLine + "IT WAS DISPOSED BY SYSTEM CACHING MECHANISM BECAUSE EXPIREATION TIMEOUT OF OBJECT WAS EXPIRED. " + Environment.NewLine + "THIS POSSIBLY CAUSES CACHED DEVELOPER RESOURCES NOT BEING DISPOSED PROPERLY. " + Environment.NewLine + "PUT beginSpan(IxriLin.ScopeDebuggingState) AT THE BEGENNING, AND endSpan(IxriLin.ScopeDebuggingState) AT THE FINAL TO GET DISPOSE INFO.");
					Comet.Runtime.CometRuntime.TryRegisterClient(qid, "FORCE_DISPOSE");
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetProcessorCount()
		{
			// Initialize reads the processor count through this method.
			return Environment.ProcessorCount;
		}
	}
}
