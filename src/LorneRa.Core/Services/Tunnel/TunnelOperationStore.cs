/*
 * Tracks at most one tunnel operation per port and decides, under one lock, whether a start or
 * stop request should begin new work, wait on work already underway, reuse a running tunnel or be
 * refused. Begin methods return decisions for the caller to act on, and the matching Complete
 * methods then promote a start to running or remove the entry. A start or running entry is
 * replaced by a stopping wrapper whose Source points back to what it wraps. A stop-all flag blocks
 * new starts until CompleteStopAll clears it.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

internal sealed class TunnelOperationStore : ITunnelOperationStore
{
	/// <summary>
	/// Only starting and running tunnels take a slot under this cap; entries that are stopping do
	/// not.
	/// </summary>
	private const int MaxWarmTunnels = 3;
	/// <summary>
	/// Guards every read and write of the fields below, and every public member takes it.
	/// </summary>
	private readonly object _gate = new object();
	/// <summary>
	/// Keyed by port, so a port holds at most one operation at a time.
	/// </summary>
	private readonly Dictionary<int, TunnelOperation> _operations = new Dictionary<int, TunnelOperation>();
	/// <summary>
	/// Set by BeginStopAll and cleared only by CompleteStopAll; while set, starts are rejected and
	/// CompleteStart will not promote.
	/// </summary>
	private bool _isStoppingAll;
	/// <summary>
	/// Each activation, deactivation or promotion takes the next value, so a smaller stamp means
	/// less recently used, which drives eviction.
	/// </summary>
	private long _useOrder;

	/// <summary>
	/// Spells out the cap as text, so it must be kept in step with MaxWarmTunnels.
	/// </summary>
	internal const string SlotLimitExceededMessage = "Only 3 apps can be public at the same time. Stop one before sharing another.";

	public TunnelStartDecision BeginStart(TunnelRequest request, Func<ITunnelProcess> processFactory)
	{
		lock (_gate)
		{
			if (_isStoppingAll)
			{
				return new TunnelStartDecision.Reject("Tunnels are currently stopping.", TunnelStartRejectReason.StoppingAll);
			}
			// Pruning exited processes first means a dead tunnel neither blocks the port nor
			// counts toward the cap.
			RemoveStoppedRunningOperations();
			if (_operations.TryGetValue(request.Port, out var current))
			{
				if (current is TunnelStartOperation tunnelStartOperation)
				{
					if (IsSameApp(tunnelStartOperation.Request, request))
					{
						return new TunnelStartDecision.AwaitExisting(tunnelStartOperation.StartTask);
					}
					// A different app on the same port gets the pending start asked to stop, and
					// the wrapper's Source lets CompleteStartingStop recognise and remove it
					// later.
					tunnelStartOperation.RequestStop();
					_operations[request.Port] = new TunnelStoppingOperation(request.Port, tunnelStartOperation, tunnelStartOperation.StopTask);
					return new TunnelStartDecision.WaitForStop(tunnelStartOperation.StopTask);
				}
				if (current is TunnelRunningOperation tunnelRunningOperation)
				{
					if (IsSameApp(tunnelRunningOperation.Request, request))
					{
						// The same app reuses the running tunnel with a fresh use order instead of
						// starting another process.
						tunnelRunningOperation.Activate(NextUseOrder());
						return new TunnelStartDecision.ExistingResult(tunnelRunningOperation.Result);
					}
					// The new request is not started here; the caller is handed the stop of the
					// old app to carry out.
					TunnelRunningStopOperation tunnelRunningStopOperation = new TunnelRunningStopOperation(tunnelRunningOperation);
					_operations[request.Port] = new TunnelStoppingOperation(request.Port, tunnelRunningStopOperation, tunnelRunningStopOperation.Completion);
					return new TunnelStartDecision.StopExisting(tunnelRunningStopOperation);
				}
				// Anything neither starting nor running is cast as a stopping entry, so a new
				// operation subtype would throw here.
				return new TunnelStartDecision.WaitForStop(((TunnelStoppingOperation)current).Completion);
			}
			// Example: with three ports warm and one running but not share-active, that tunnel is
			// picked for eviction; if all three are share-active or still starting, the request is
			// refused.
			if (GetWarmTunnelCount() >= MaxWarmTunnels)
			{
				TunnelRunningOperation? oldestInactive = FindOldestInactiveTunnel();
				if (oldestInactive != null)
				{
					TunnelRunningStopOperation evictionStop = new TunnelRunningStopOperation(oldestInactive);
					_operations[oldestInactive.Port] = new TunnelStoppingOperation(oldestInactive.Port, evictionStop, evictionStop.Completion);
					// The requested port is not reserved by this call; a slot frees only once the
					// eviction stop completes.
					return new TunnelStartDecision.StopExisting(evictionStop);
				}
				return new TunnelStartDecision.Reject(SlotLimitExceededMessage, TunnelStartRejectReason.SlotLimitExceeded);
			}
			// The process factory runs only once a start is admitted, and inside the lock.
			TunnelStartOperation startOperation = new TunnelStartOperation(request, processFactory());
			_operations[request.Port] = startOperation;
			return new TunnelStartDecision.StartNew(startOperation);
		}
	}

	public TunnelStopDecision BeginStop(int port)
	{
		lock (_gate)
		{
			RemoveStoppedRunningOperations();
			if (!_operations.TryGetValue(port, out var current))
			{
				return new TunnelStopDecision.NothingToStop();
			}
			if (current is TunnelRunningOperation runningOperation)
			{
				TunnelRunningStopOperation tunnelRunningStopOperation = new TunnelRunningStopOperation(runningOperation);
				_operations[port] = new TunnelStoppingOperation(port, tunnelRunningStopOperation, tunnelRunningStopOperation.Completion);
				return new TunnelStopDecision.StopRunning(tunnelRunningStopOperation);
			}
			if (current is TunnelStartOperation tunnelStartOperation)
			{
				tunnelStartOperation.RequestStop();
				_operations[port] = new TunnelStoppingOperation(port, tunnelStartOperation, tunnelStartOperation.StopTask);
				return new TunnelStopDecision.WaitForStop(tunnelStartOperation.StopTask);
			}
			// A repeated stop on a port finds the stopping entry and waits on the same completion.
			return new TunnelStopDecision.WaitForStop(((TunnelStoppingOperation)current).Completion);
		}
	}

	public TunnelStopAllDecision BeginStopAll()
	{
		lock (_gate)
		{
			if (_isStoppingAll)
			{
				return new TunnelStopAllDecision(AlreadyStopping: true, Array.Empty<TunnelRunningStopOperation>(), Array.Empty<Task>());
			}
			_isStoppingAll = true;
			RemoveStoppedRunningOperations();
			List<TunnelRunningStopOperation> runningStops = new List<TunnelRunningStopOperation>();
			List<Task> pendingStops = new List<Task>();
			// Iterates over a copy because the loop replaces entries, and writing to a dictionary
			// while enumerating it would throw.
			foreach (var (port, operation) in _operations.ToArray())
			{
				if (operation is TunnelRunningOperation runningOperation)
				{
					TunnelRunningStopOperation tunnelRunningStopOperation = new TunnelRunningStopOperation(runningOperation);
					_operations[port] = new TunnelStoppingOperation(port, tunnelRunningStopOperation, tunnelRunningStopOperation.Completion);
					runningStops.Add(tunnelRunningStopOperation);
					continue;
				}
				if (operation is TunnelStartOperation tunnelStartOperation)
				{
					tunnelStartOperation.RequestStop();
					_operations[port] = new TunnelStoppingOperation(port, tunnelStartOperation, tunnelStartOperation.StopTask);
					pendingStops.Add(tunnelStartOperation.StopTask);
					continue;
				}
				pendingStops.Add(((TunnelStoppingOperation)operation).Completion);
			}
			return new TunnelStopAllDecision(AlreadyStopping: false, runningStops, pendingStops);
		}
	}

	public bool Deactivate(int port)
	{
		lock (_gate)
		{
			RemoveStoppedRunningOperations();
			if (_operations.TryGetValue(port, out var current) && current is TunnelRunningOperation tunnelRunningOperation)
			{
				// Returns false when the port has no running tunnel, including one just pruned as
				// exited.
				tunnelRunningOperation.Deactivate(NextUseOrder());
				return true;
			}
			return false;
		}
	}

	public bool CompleteStart(TunnelStartOperation operation, TunnelResult result)
	{
		lock (_gate)
		{
			// Promotion needs this exact start to still own the port with no stop requested; true
			// means the start did not take effect, such as after a concurrent BeginStop replaced
			// it.
			if (_operations.TryGetValue(operation.Port, out var current) && current == operation && !operation.StopRequested && !_isStoppingAll)
			{
				_operations[operation.Port] = new TunnelRunningOperation(operation.Port, operation.Request, operation.Process, result, NextUseOrder());
				operation.CompleteStart(result);
				return false;
			}
			return true;
		}
	}

	public void CompleteStartingStop(TunnelStartOperation operation, Exception? startException, Exception? stopException)
	{
		lock (_gate)
		{
			// The entry is removed only if it is still this start or its stopping wrapper, so a
			// newer operation on the port is left alone; the completions run either way.
			if (_operations.TryGetValue(operation.Port, out var current) && (current == operation || (current is TunnelStoppingOperation tunnelStoppingOperation && tunnelStoppingOperation.Source == operation)))
			{
				_operations.Remove(operation.Port);
			}
			if (startException == null)
			{
				operation.CompleteStoppedStart();
			}
			else
			{
				operation.CompleteFailedStart(startException);
			}
			operation.CompleteStop(stopException);
		}
	}

	public void CompleteRunningStop(TunnelRunningStopOperation operation, Exception? stopException)
	{
		lock (_gate)
		{
			// Matching on Source keeps a later operation on the same port from being removed by a
			// stale completion.
			if (_operations.TryGetValue(operation.Port, out var current) && current is TunnelStoppingOperation tunnelStoppingOperation && tunnelStoppingOperation.Source == operation)
			{
				_operations.Remove(operation.Port);
			}
			operation.Complete(stopException);
		}
	}

	public void CompleteStopAll()
	{
		lock (_gate)
		{
			// Drops every entry at once before reopening the store to starts.
			_operations.Clear();
			_isStoppingAll = false;
		}
	}

	public IReadOnlyList<ActiveTunnel> GetActiveTunnels()
	{
		lock (_gate)
		{
			RemoveStoppedRunningOperations();
			// Returns a copied array of running tunnels only, so later changes to the dictionary
			// are not seen by callers.
			return _operations.Values.OfType<TunnelRunningOperation>().Select((TunnelRunningOperation operation) => new ActiveTunnel
			{
				Port = operation.Port,
				OriginUrl = operation.Request.OriginUrl,
				PublicUrl = operation.Result.PublicUrl,
				IsShareActive = operation.IsShareActive,
				Fingerprint = operation.Request.Fingerprint
			}).ToArray();
		}
	}

	private void RemoveStoppedRunningOperations()
	{
		// Called only under the caller's lock; the copy lets entries be removed while looping.
		foreach (var (port, operation) in _operations.ToArray())
		{
			if (operation is TunnelRunningOperation runningOperation && !IsProcessRunning(runningOperation.Process))
			{
				_operations.Remove(port);
			}
		}
	}

	private static bool IsProcessRunning(ITunnelProcess process)
	{
		// A process that does not report state is treated as running and is never pruned.
		if (!(process is ITunnelProcessState tunnelProcessState))
		{
			return true;
		}
		return tunnelProcessState.IsRunning;
	}

	private static bool IsSameApp(TunnelRequest existing, TunnelRequest next)
	{
		if (existing.Port != next.Port)
		{
			return false;
		}
		// A fingerprint on either side decides the match, so null against "abc" is a different
		// app; only when both are blank does OriginUrl decide, ignoring case.
		if (!string.IsNullOrWhiteSpace(existing.Fingerprint) || !string.IsNullOrWhiteSpace(next.Fingerprint))
		{
			return string.Equals(existing.Fingerprint, next.Fingerprint, StringComparison.Ordinal);
		}
		return string.Equals(existing.OriginUrl, next.OriginUrl, StringComparison.OrdinalIgnoreCase);
	}

	private int GetWarmTunnelCount()
	{
		return _operations.Values.Count((TunnelOperation operation) => operation is TunnelStartOperation || operation is TunnelRunningOperation);
	}

	private TunnelRunningOperation? FindOldestInactiveTunnel()
	{
		// Only tunnels that are not share-active can be evicted, and the one with the smallest use
		// order goes first.
		return _operations.Values.OfType<TunnelRunningOperation>().Where((TunnelRunningOperation operation) => !operation.IsShareActive)
			.OrderBy((TunnelRunningOperation operation) => operation.LastUseOrder)
			.FirstOrDefault();
	}

	private long NextUseOrder()
	{
		// Pre-increment makes the first stamp 1; every caller already holds the lock, so no
		// interlocked increment is needed.
		return ++_useOrder;
	}
}
