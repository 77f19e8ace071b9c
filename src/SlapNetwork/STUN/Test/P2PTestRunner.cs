/*
 * Runs the P2P tests when the component starts and shows the newest log lines in a UI Text,
 * cancelling the tests on destroy. Logger sends each message to the Unity console and, wrapped in
 * rich-text color tags, to the runner's list. That list may be filled from other threads, so it is
 * read in Update under the same lock.
 */
using Quatevik.Async;

using UnityEngine;

using System;
using System.Collections.Generic;

namespace SlapNetwork.STUN.Test {

  public class P2PTestRunner : MonoBehaviour {

    public class Logger : P2PTest.ILogger {
      P2PTestRunner runner;

      public Logger(P2PTestRunner runner) {
        this.runner = runner;
      }

      /// <summary>
      /// With a null runner, only the console output remains.
      /// </summary>
      private void PushText(string msg) {
        if (runner != null) {
          runner.PushText(msg);
        }
      }

      void PushText(string msg, string color) {
        PushText("<color=" + color + ">" + msg + "</color>");
      }

      public void Log(string msg) {
        Debug.Log(msg);
        PushText(msg);
      }

      public void LogError(string msg) {
        Debug.LogError(msg);
        PushText(msg, "red");
      }

      public void LogException(Exception err) {
        Debug.LogException(err);
        PushText(err.Message, "red");
      }

      public void LogSuccess(string msg) {
        Debug.Log("<color=lime>" + msg + "</color>");
        PushText(msg, "lime");
      }

      public void LogWarning(string msg) {
        Debug.LogWarning(msg);
        PushText(msg, "orange");
      }
    }

    [SerializeField]
    UnityEngine.UI.Text _texts;

    [SerializeField]
    bool _useLidgren = true;

    P2PTest.P2PTester tester;

    // Debug text output

    List<string> debugTexts = new List<string>();

    System.Text.StringBuilder builder = new System.Text.StringBuilder();
    /// <summary>
    /// Number of lines at the last render; Update compares against it to skip rebuilding when
    /// nothing was added.
    /// </summary>
    int oldTextLen;

    void Start() {
      tester = new P2PTest.P2PTester(new Logger(this));

      Debug.Log("Running P2PTest");
      tester.RunTests(_useLidgren);
    }

    void OnDestroy() {
      if (tester != null) {
        tester.Cancel();
      }
    }

    /// <summary>
    /// Between renders the count only grows, so a changed count means new lines. For example, with
    /// 15 shown and one pushed, 16 is trimmed back to the newest 15 and the text is rebuilt.
    /// </summary>
    bool GetNewDebugString(out string text) {
      lock (debugTexts) {
        if (debugTexts.Count != oldTextLen) {
          while (debugTexts.Count > 15) {
            debugTexts.RemoveAt(0);
          }
          oldTextLen = debugTexts.Count;
          builder.Clear();
          foreach (var msg in debugTexts) {
            builder.AppendLine(msg);
          }
          text = builder.ToString();
          return true;
        }
        text = null;
        return false;
      }
    }

    void Update() {
      string str;
      if (GetNewDebugString(out str)) {
        _texts.text = str;
      }
    }

    void PushText(string msg) {
      lock (debugTexts) {
        debugTexts.Add(msg);
      }
    }
  }
}
