/*
 * Runs the polling loop that delivers queued messages to waiting requests, one cache shard at a
 * time. Worker threads share shardQueue, which starts with each shard index once; a thread
 * dequeues a shard, works on it and puts it back, so while one thread holds a shard no other picks
 * it up. For its shard, a pass expires idle clients and drains the shard's message queue into one
 * string. It then settles each waiting request by delivering, forwarding, keeping or completing
 * it, and finally moves newly registered requests from OriginListeners into the shard's listener
 * table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Workers
{
	class PollingWorker
	{
		internal static List<Thread> Threads = new List<Thread>();
		/// <summary>
		/// Starts at DateTime.MinValue for each shard, so the first pass over a shard always runs
		/// the expiry check.
		/// </summary>
		private static DateTime[] lastCleanup = new DateTime[Caching.Engine.CacheManager.GetScaledShardCount()];
		private static Queue<int> shardQueue = new Queue<int>();

		static PollingWorker()
		{
			Bootstrap.InliningGuard.Prime();
			lock (shardQueue)
			{
				for (int i = 0; i < Caching.Engine.CacheManager.GetScaledShardCount(); i++)
					shardQueue.Enqueue(i);
			}
		}

		internal static void Log(string message)
		{
		}

		internal static void RunLoop(object state)
		{
			while (true)
			{
				if (Scripting.ClientScriptSender.IsSuspended)
					break;
				int shard;
				lock (shardQueue)
					shard = shardQueue.Dequeue();

				Dictionary<string, List<Requests.AsyncPokeRequest>> listeners;
				lock (Runtime.ServerState.ListenersByKey)
					Runtime.ServerState.ListenersByKey.TryGetValue(shard, out listeners);

				TimeSpan elapsed = DateTime.Now - lastCleanup[shard];
				// Expiry runs at most once every 7.5 seconds per shard.
				if (elapsed.TotalMilliseconds > 7500)
				{
					Dictionary<string, string> expired = new Dictionary<string, string>();
					// A unique id expires when its last operation is older than
					// ConnectionLostTimeout plus ListenerTimeout milliseconds; with 30000 and
					// 60000 the cutoff is 90 seconds ago.
					DateTime threshold = DateTime.Now.AddMilliseconds(-1 *
						(IxriLin.Comet.CometSettings.ConnectionLostTimeout + IxriLin.Comet.CometSettings.ListenerTimeout));
					Dictionary<string, IxriLin.Comet.ClientCodeStatus> statuses = Runtime.ServerState.ClientStatuses[shard];
					lock (statuses)
					{
						foreach (string clientId in statuses.Keys)
						{
							IxriLin.Comet.ClientCodeStatus status = statuses[clientId];
							foreach (string uniqueId in status.uniqueIds.Keys)
							{
								if (status.uniqueIds[uniqueId].lastOperation < threshold)
									expired[uniqueId] = clientId;
							}
						}
					}
					// expired maps each id to its client; ids are collected under the lock and
					// unregistered after it is released.
					foreach (string uniqueId in expired.Keys)
					{
						string clientId = expired[uniqueId];
						Log(Licensing2.NativeHelper.DecryptString(300) + clientId + Licensing2.NativeHelper.DecryptString(318));
						Comet.Runtime.CometRuntime.UnregisterClient(clientId, uniqueId);
					}
					lastCleanup[shard] = DateTime.Now;
					expired.Clear();
				}

				string received = string.Empty;
				lock (Runtime.ServerState.QueuesByIndex[shard])
				{
					// Without a listener table for the shard the queued messages are dropped;
					// otherwise they are joined in queue order into received, which every request
					// in this pass shares.
					if (listeners == null)
						Runtime.ServerState.QueuesByIndex[shard].Clear();
					else
					{
						StringBuilder buffer = new StringBuilder();
						while (Runtime.ServerState.QueuesByIndex[shard].Count > 0)
							buffer.Append(Runtime.ServerState.QueuesByIndex[shard].Dequeue());
						if (buffer.Length > 0)
							received = buffer.ToString();
					}
				}
				if (listeners != null)
				{
					List<string> removedKeys = new List<string>();
					lock (listeners)
					{
						foreach (string key in listeners.Keys)
						{
							if (Scripting.ClientScriptSender.IsSuspended)
								break;
							int count = listeners[key].Count, active = 0;
							// Counts requests still holding a context and a mode other than None;
							// the loops run backwards so that RemoveAt does not shift entries not
							// yet visited.
							for (int i = count - 1; i >= 0; i--)
							{
								Requests.AsyncPokeRequest request = listeners[key][i];
								if (request.Context != null && request.Mode != Comet.Runtime.CometRuntime.ResponseMode.None)
									active++;
							}
							for (int i = count - 1; i >= 0; i--)
							{
								Requests.AsyncPokeRequest request = listeners[key][i];
								if (Scripting.ClientScriptSender.IsSuspended)
									return;
								if (request.Mode == Comet.Runtime.CometRuntime.ResponseMode.None)
								{
									listeners[key].RemoveAt(i);
									request.SetAsCompleted();
									Server.ClientOperations.SendClientStatus(ref request, Licensing2.NativeHelper.DecryptString(360));
									Log(Licensing2.NativeHelper.DecryptString(496) + key + Licensing2.NativeHelper.DecryptString(514));
									continue;
								}

								if (request.Context != null || request.RelayNode != null)
								{
									Comet.Runtime.CometRuntime.ResponseMode mode = Comet.Runtime.CometRuntime.ResponseMode.Faulted;
									if (request.TargetNode == null)
									{
										// Each direct request gets received plus its own pending
										// scripts, which are then cleared.
										String content = received;
										if (request.PendingScripts.Length > 0)
										{
											content = content + request.PendingScripts;
											request.PendingScripts.Remove(0, request.PendingScripts.Length);
										}
										// Relayed requests pass 0; direct ones pass the
										// pre-decremented active count, so three direct requests
										// get 2, 1 and 0 in the order handled.
										if (request.RelayNode != null)
											Comet.Runtime.CometRuntime.FinishConnection(ref request, out mode, false, 0, ref content);
										else
											Comet.Runtime.CometRuntime.FinishConnection(ref request, out mode, false, --active, ref content);
									}
									else
									{
										bool done = false;
										Runtime.ServerState.PendingEntry entry = null;
										lock (Runtime.ServerState.PendingEntries[request.PoolIndex])
										{
											Runtime.ServerState.PendingEntry pending = null;
											// The pending entry is looked up by GetClientId() plus UniqueId but
											// written back under key plus UniqueId; the content is taken
											// and the original entry is emptied.
											Runtime.ServerState.PendingEntries[request.PoolIndex].TryGetValue(request.GetClientId() + request.UniqueId, out pending);
											if (pending != null)
											{
												entry = new Runtime.ServerState.PendingEntry(pending.Content, pending.Channel);
												pending.Content = "";
												Runtime.ServerState.PendingEntries[request.PoolIndex][key + request.UniqueId] = pending;
											}
										}
										// If ValidateClient rejects the content, it is forwarded
										// to the target node; the request is done unless its mode
										// ends as Faulted.
										if (entry != null)
										{
											request.Mode = entry.Channel;
											bool valid = Server.ClientOperations.ValidateClient(ref request, entry.Content);
											if (!valid)
												Server.ClientOperations.SendCubeMessage(request.TargetNode, key, entry.Content);
											if (request.Mode != Comet.Runtime.CometRuntime.ResponseMode.Faulted)
												done = true;
										}
										// A request with no pending entry, or one that is done, is
										// removed and its pending entry dropped; a Faulted one
										// stays for the next pass.
										if (entry == null || done)
										{
											Log(Licensing2.NativeHelper.DecryptString(576) + request.GetClientId() + Licensing2.NativeHelper.DecryptString(594));
											if (request.IsFromAsyncHandler)
												request.SetAsCompleted();
											listeners[key].RemoveAt(i);
											lock (Runtime.ServerState.PendingEntries[request.PoolIndex])
												Runtime.ServerState.PendingEntries[request.PoolIndex].Remove(request.GetClientId() + request.UniqueId);
										}
										continue;
									}
									request.Mode = mode;
									// A Faulted result leaves the request in the list for a later
									// pass.
									if (mode != Comet.Runtime.CometRuntime.ResponseMode.Faulted)
									{
										if (request.Mode == Comet.Runtime.CometRuntime.ResponseMode.None)
										{
											lock (Runtime.ServerState.ClientStatuses[shard])
											{
												// Backdating lastOperation by ListenerTimeout means
												// the id expires once ConnectionLostTimeout has
												// passed: written at time t as t minus
												// ListenerTimeout, it falls below the cutoff when
												// now minus t exceeds ConnectionLostTimeout.
												if (Runtime.ServerState.ClientStatuses[shard].ContainsKey(key))
													if (Runtime.ServerState.ClientStatuses[shard][key].uniqueIds.ContainsKey(request.UniqueId))
														Runtime.ServerState.ClientStatuses[shard][key].uniqueIds[request.UniqueId].lastOperation = DateTime.Now.AddMilliseconds(
															-1 * IxriLin.Comet.CometSettings.ListenerTimeout);
											}
											request.Queued = false;
										}
										else if (request.Context != null)
										{
											request.Queued = true;
											// The only request under a key is completed but kept
											// with its context cleared, so later data builds up in
											// its PendingScripts and is handed to the next request
											// with the same UniqueId.
											if (listeners[key].Count == 1)
											{
												Log(Licensing2.NativeHelper.DecryptString(676) + key + Licensing2.NativeHelper.DecryptString(694));
												request.SetAsCompleted();
												request.Context = null;
												continue;
											}
										}
										Log(Licensing2.NativeHelper.DecryptString(820) + key + Licensing2.NativeHelper.DecryptString(838));
										listeners[key].RemoveAt(i);
										request.SetAsCompleted();
									}
									continue;
								}

								// Requests with neither context nor relay node are held ones; data
								// reaching them is delivered through CometClientManager when
								// possible and otherwise stored in PendingScripts.
								if (request.TargetNode == null)
									if (received.Length > 0 || request.PendingScripts.Length > 0)
									{
										bool delivered = false;
										if (CometSessions.CometClientManager.Client != null)
										{
											if (request.PendingScripts.Length > 0)
											{
												string message = request.PendingScripts.ToString();
												if (received.Length > 0)
													message += received;
												if (CometSessions.CometClientManager.NotifySubscriber(key, request.UniqueId, ref message))
												{
													request.PendingScripts.Remove(0, request.PendingScripts.Length);
													delivered = true;
												}
											}
											else 
											{
												// Without pending scripts, the request counts as
												// delivered when the manager already has a pending
												// request for this key and UniqueId.
												lock (CometSessions.CometClientManager.PendingRequests[request.PoolIndex])
												{
													if (CometSessions.CometClientManager.PendingRequests[request.PoolIndex].ContainsKey(key))
														if (CometSessions.CometClientManager.PendingRequests[request.PoolIndex][key].ContainsKey(request.UniqueId))
															delivered = true;
												}
											}
										}
										if (!delivered)
										{
											if (received.Length > 0)
											{
												// Undelivered data is kept on the held request for
												// the next one with the same UniqueId.
												listeners[key][i].PendingScripts.Append(received);
											}
										} else
										{
											Log(Licensing2.NativeHelper.DecryptString(938) + key + Licensing2.NativeHelper.DecryptString(956));
											listeners[key].RemoveAt(i);
											request.SetAsCompleted();
										}
									}
							}
						}
					}
					if (Scripting.ClientScriptSender.IsSuspended)
						break;
					if (removedKeys.Count > 0)
					{
						foreach (string key in removedKeys)
							lock (listeners)
								listeners.Remove(key);
						removedKeys.Clear();
					}
					Dictionary<string, List<Requests.AsyncPokeRequest>> incoming = new Dictionary<string, List<Requests.AsyncPokeRequest>>();
					// The shard's new requests are copied out and the source is cleared inside one
					// lock.
					lock (Runtime.ServerState.OriginListeners[shard])
					{
						foreach (string key in Runtime.ServerState.OriginListeners[shard].Keys)
						{
							if (!incoming.ContainsKey(key))
								incoming.Add(key, new List<Requests.AsyncPokeRequest>());
							incoming[key].AddRange(Runtime.ServerState.OriginListeners[shard][key]);
						}
						Runtime.ServerState.OriginListeners[shard].Clear();
					}
					if (incoming.Count > 0)
					{
						lock (listeners)
						{
							foreach (string key in incoming.Keys)
							{
								if (!listeners.ContainsKey(key))
									listeners.Add(key, new List<Requests.AsyncPokeRequest>());
								List<Requests.AsyncPokeRequest> added = incoming[key];
								List<Requests.AsyncPokeRequest> existing = listeners[key];
								foreach (Requests.AsyncPokeRequest request in added)
								{
									int existingCount = existing.Count;
									for (int j = existingCount - 1; j >= 0; j--)
									{
										// A held request with the same UniqueId is replaced by the
										// new one, which takes over its pending scripts; scanning
										// from the end, only the first match is removed.
										if (existing[j].Context == null && request.UniqueId == existing[j].UniqueId)
										{
											if (existing[j].PendingScripts.Length > 0)
											{
												request.PendingScripts.Append(existing[j].PendingScripts);
											}
											existing.RemoveAt(j); break;
										}
									}
								}
								existing.AddRange(added);
							}
						}
						incoming.Clear();
					}
				}
				if (Scripting.ClientScriptSender.IsSuspended)
					break;
				// Putting the shard back lets another thread, or this one, take it on a later
				// pass.
				lock (shardQueue)
					shardQueue.Enqueue(shard);
				Thread.Sleep(1);
			}
			// Leaving the loop is expected only under suspension; otherwise an exception is
			// thrown.
			if (!Scripting.ClientScriptSender.IsSuspended)
				throw new Exception(Licensing2.NativeHelper.DecryptString(1026));
		}

		public PollingWorker()
		{
			Bootstrap.InliningGuard.Prime();
		}
	}
}
