/*
 * Tracks the connection state reported by status messages and republishes it as events. PutStatus
 * wraps a type and text into a StatusInfo and hands it to PutData, which logs the prefixed text
 * and enqueues it on DataQueue. StatusInfoHandler is attached to the base SafeHandler in the
 * constructor; it updates the flags and texts and raises Connected, Disconnected or Error. Reset
 * clears the state but leaves event subscriptions in place.
 */
using System;

namespace TaldaNix.Data.Requests {
  internal class StatusRequest : SafeRequest {

    public readonly string LogPrefix;

    public bool IsConnected {
      get;
      private set;
    }
    public bool WasDisconnected {
      get;
      private set;
    }
    public bool WasError {
      get;
      private set;
    }
    public string ConnectedText {
      get;
      private set;
    }
    public string LastText {
      get;
      private set;
    }

    public event StatusTextHandler Connected;

    public event StatusTextHandler Disconnected;

    public event StatusTextHandler Error;


    public StatusRequest(string logPrefix) : base(StreamDataRequestType.None, Security.Empty) {
      LogPrefix = logPrefix;
      SafeHandler += StatusInfoHandler;
    }


    /// <summary>
    /// A Connected message clears both WasDisconnected and WasError. Error leaves IsConnected
    /// untouched, and Disconnected leaves WasError set. Any other type still updates LastText but
    /// raises no event.
    /// </summary>
    void StatusInfoHandler (StreamData data) {
      StatusInfo si = (StatusInfo)data;
      StatusTextHandler handler;
      switch (si.Type) {
        case StatusType.Connected:
          IsConnected = true;
          ConnectedText = si.Text;
          WasDisconnected = false;
          WasError = false;
          handler = Connected;
          break;
        case StatusType.Disconnected:
          IsConnected = false;
          ConnectedText = null;
          WasDisconnected = true;
          handler = Disconnected;
          break;
        case StatusType.Error:
          WasError = true;
          handler = Error;
          break;
        default:
          handler = null;
          break;
      }
      // LastText keeps the bare text; only the event argument carries LogPrefix.
      LastText = si.Text;
      if (handler != null)
        handler(LogPrefix + si.Text);
    }

    public void Reset() {
      IsConnected = false;
      WasDisconnected = false;
      WasError = false;
      ConnectedText = null;
      LastText = null;
    }


    public override sealed void PutData(StreamData data) {
      // The data must be a StatusInfo, since the cast throws for any other type.
      StatusInfo si = (StatusInfo)data;
      Program.Log.Put(LogPrefix + si.Text);
      DataQueue.Enqueue(si);
    }
    public override sealed void PutStatus(StatusType type, string text) {
      PutData(new StatusInfo(this, type, text));
    }

  }
}
