/*
 * Tracks connection handles in a list and runs a dedicated background thread that calls Release on
 * every handle. The thread wakes when a message is queued, or every five seconds if none arrives.
 * Every access to the list goes through a lock on the list itself. Senders put a model on a
 * handle's own queue and set a shared event; the woken thread resets it. Stop sets an atomic flag,
 * wakes the thread and cancels every handle; it runs when the host starts stopping and again from
 * Dispose, and once the flag is set, adding and sending do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Hosting;
using QuaraNo.Cms.Common;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Runtime.CompilerServices;

namespace QuaraNo.Cms.Signals;

public class SignalHandler : iSignalHandler, IDisposable
{
    public readonly IHostApplicationLifetime ApplicationLifetime;
    public readonly ILogger Logger;

    /// <summary>
    /// Stored as an int so Interlocked can set and read it across threads; any nonzero value means
    /// shutdown was requested.
    /// </summary>
    private int _stopRequested = 0;
    /// <summary>
    /// Only changed through Interlocked.Increment, so ids are unique and start at 1.
    /// </summary>
    private int handleCounter;
    private Thread sendThread;
    private ManualResetEvent waitForQueue;
    /// <summary>
    /// Also the lock object used by LockHandler, Lock and Remove.
    /// </summary>
    private List<HttpResponseSignalHandle> Handlers;
    private bool disposedValue;

    public SignalHandler(IHostApplicationLifetime applicationLifetime, ILogger<SignalHandler> logger)
    {
        this.ApplicationLifetime = applicationLifetime;
        this.Logger = logger;
        Handlers = new List<HttpResponseSignalHandle>();

        waitForQueue = new ManualResetEvent(false);
        sendThread = new Thread(RunThread);
        sendThread.Start();

        // Hooking ApplicationStopping makes host shutdown end the worker loop and cancel waiting
        // handles without anyone calling Dispose.
        ApplicationLifetime.ApplicationStopping.Register(() =>
        {
            Stop();
        });
    }

    ~SignalHandler()
    {
        Dispose(false);
    }

    protected virtual void RunThread()
    {
        Running = true;
        State = SignalHandlerState.Started;

        while (!ShutdownRequested)
        {
            // The five-second timeout means every handle is released at least that often, even
            // when no message pulses the event.
            waitForQueue.WaitOne(5 * 1000);
            if (ShutdownRequested)
                break;
            waitForQueue.Reset();

            // Works on a copy, so a handle added or removed meanwhile affects only the next pass.
            foreach (var handler in List())
            {
                if (ShutdownRequested)
                    break;
                handler.Release();
            }
        }

        State = SignalHandlerState.Stopped;
        Running = false;
    }

    /// <summary>
    /// Comparing 0 with 0 reads the flag atomically and never changes it.
    /// </summary>
    protected virtual bool ShutdownRequested => Interlocked.CompareExchange(ref _stopRequested, 0, 0) != 0;

    #region Methodes

    public virtual void Stop()
    {
        // The flag is set before the lock is taken, so the worker and senders see shutdown even
        // while Stop waits for the lock.
        var firstCall = Interlocked.Exchange(ref _stopRequested, 1) == 0;
        
        LockHandler(() =>
        {
            // Wakes the worker at once instead of leaving it to wait out the five-second timeout.
            waitForQueue.Set();

            // A second call still wakes the worker but returns here, so handles are cancelled only
            // once. The flag decides, not State, which the woken worker may already have set.
            if (!firstCall)
                return;

            Logger?.LogInformation("SignalHandler stop requested");
            State = SignalHandlerState.Stopped;
            foreach (var handler in Handlers.ToList())
                handler.Cancel();

            Running = false;
        });
    }


    public virtual SignalHandlerState State { get; private set; }
    public virtual bool Running { get; private set; }

    protected void LockHandler(Action action)
    {
        if (action == null)
            throw new NullReferenceException();

        lock (Handlers)
        {
            if (action == null)
                return;

            action();
        }
    }

    protected T Lock<T>(Func<T> action)
    {
        if (action == null)
            throw new NullReferenceException();

        lock (Handlers)
        {
            return action();
        }
    }

    public virtual List<HttpResponseSignalHandle> List()
    {
        return Lock<List<HttpResponseSignalHandle>>(() =>
        {
            // The copy is taken under the lock, so callers can iterate it freely.
            return Handlers.ToList();
        });
    }
    
    public virtual int Count => Lock<int>(() =>
    {
        return Handlers.Count;
    });

    public virtual HttpResponseSignalHandle Add(HttpResponseSignalHandle handler)
    {
        if (ShutdownRequested)
            return null!;

        LockHandler(() =>
        {
            handler.HandleId = Interlocked.Increment(ref handleCounter);
            Handlers.Add(handler);
        });
        return handler;
    }

    public virtual HttpResponseSignalHandle Create()
    {
        return Add(new HttpResponseSignalHandle());
    }

    public virtual void RemoveHandle(HttpResponseSignalHandle handle)
    {
        Remove(handle);
    }

    public virtual void Remove(HttpResponseSignalHandle handle)
    {
        if (handle == null)
            return;

        // The handle is cancelled before it leaves the list, and outside the lock.
        handle.Cancel();
        lock (Handlers)
        {
            Handlers.Remove(handle);
        }
    }

    public virtual void AddMessageToQueue(HttpResponseSignalHandle handle, object model)
    {
        if (ShutdownRequested)
            return;
        
        // A cancelled handle is dropped from the list instead of getting more messages.
        if (handle.Cancelled)
        {
            Remove(handle);
            return;
        }

        handle.Enqueue(model);
        // The event stays set until the worker wakes and resets it, so a message queued while the
        // worker is busy still wakes it for another pass.
        waitForQueue.Set();
    }

    public virtual void SendMessage(iAccountModel account, object model)
    {
        if (ShutdownRequested)
            return;

        // Every handle whose FkAccount equals the account's Id gets the same model, so one account
        // with two connections gets two copies.
        List().Where(h => h.FkAccount == account.Id)
            .ToList()
            .ForEach(handler =>
            {
                AddMessageToQueue(handler, model);
            });
    }

    public virtual void SendMessage(HttpResponseSignalHandle handler, object model)
    {
        AddMessageToQueue(handler, model);
    }

    public virtual void SendMessageAndCancel(HttpResponseSignalHandle handler, object model)
    {
        if (ShutdownRequested)
            return;

        // The flag is set before the model is queued, so it is already set when the worker
        // releases this message.
        handler.CancelAfterSendQueue = true;
        AddMessageToQueue(handler, model);
    }

    public virtual void SendMessage(List<HttpResponseSignalHandle> handlers, object model)
    {
        if (ShutdownRequested)
            return;

        handlers.ForEach(handler =>
        {
            AddMessageToQueue(handler, model);
        });
    }

    #endregion

    #region   Thread
    protected virtual void Dispose(bool disposing)
    {
        // Repeat calls do nothing; on the finalizer path (disposing is false) Stop is skipped and
        // only the flag is set.
        if (!disposedValue)
        {
            if (disposing)
            {
                Stop();
            }
            disposedValue = true;
        }
    }

    public virtual void Dispose()
    {
        Dispose(true);
    }
    #endregion
}
