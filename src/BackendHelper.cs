using System;
using I2.Loc;
using SimpleJson;
using UnityEngine;

/// <summary>
/// Builds backend callbacks that show the wait-for-server popup until the reply comes, then hand
/// the reply's JSON to onSuccess, or to onError (an error popup when there is none).
/// </summary>
public static class BackendHelper
{
    public enum PopupSettings
    {
        LOADING,
        LOADING_WITH_CANCEL
    }

    /// <summary>
    /// Titles and messages may be terms or plain text; ScriptLocalization.Get returns the text itself
    /// when it is not a term. A cancelled request's reply is dropped.
    /// </summary>
    public static Action<Backend.JsonResponse> Create(PopupSettings settings, Action<JsonObject> onSuccess, string title = null, string message = null, Action<JsonObject> onError = null)
    {
        bool cancelled = false;
        Action<bool> onCancel = null;
        if (settings == PopupSettings.LOADING_WITH_CANCEL)
            onCancel = (bool ok) => { cancelled = true; };

        PopupController.Instance.ShowWaitForServer(ScriptLocalization.Get(title ?? "LOADING"), ScriptLocalization.Get(message ?? "WAITING_FOR_SERVER"), onCancel);
        if (settings == PopupSettings.LOADING_WITH_CANCEL)
            PopupController.Instance.SetCancelButton(ScriptLocalization.Get("CANCEL"));

        return (Backend.JsonResponse response) =>
        {
            if (cancelled)
            {
                Debug.Log("Request was cancelled, reply ignored");
                return;
            }
            PopupController.Instance.Hide();

            if (response.success)
            {
                if (onSuccess != null)
                    onSuccess(response.json);
            }
            else if (onError != null)
            {
                onError(response.json);
            }
            else
            {
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_GENERIC"));
            }
        };
    }
}
