/*
 * Abstract base holding a JSON metadata dictionary. Single-key edits and whole-object replacement
 * both notify the subclass once per changed key and set HasChanged. UpdateMetadata uploads through
 * the subclass and clears the flag only when editing is permitted.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;

public abstract class MultiplayerMetadata
{
    public JsonObject Metadata = new JsonObject();
    private List<string> changedKeysCache = new List<string>(32);	

    public bool HasChanged { get; set; }

    public void SetMetadataItem(string key, object val)
    {
        if (!Metadata.IsSameValue(key, val))
        {
            Metadata[key] = val;
            MetadataChanged(key);

            HasChanged = true;
        }
    }

    /// <summary>
    /// Changed keys are collected before the swap: keys that were removed plus keys that are new or
    /// have different values, e.g. old {a:1,b:2} and new {b:3,c:4} give a, b, c. Callbacks run
    /// after Metadata is replaced, so subclasses read the new values.
    /// </summary>
    public void SetMetadata(JsonObject metadata)
    {
        changedKeysCache.Clear();
        foreach (var kvp in this.Metadata)
        {
            if (!metadata.ContainsKey(kvp.Key))
                changedKeysCache.Add(kvp.Key);
        }

        foreach (var kvp in metadata)
        {
            if (!this.Metadata.IsSameValue(kvp.Key, kvp.Value))
                changedKeysCache.Add(kvp.Key);
        }

        Metadata = metadata;

        foreach (var key in changedKeysCache)
        {
            MetadataChanged(key);
            HasChanged = true;
        }
    }

    public void UpdateMetadata()
    {
        if (CanEditMetadata())
        {
            UploadMetadata();
            // When permission is denied, HasChanged stays true.
            HasChanged = false;
        }
        else
            Debug.LogError("No permission to upload metadata");
    }

	protected abstract bool CanEditMetadata();
	protected abstract void UploadMetadata();
	protected abstract void MetadataChanged(string key);
}
