/*
 * Rebuilds the message list each time the menu is enabled. It destroys the rows under messageRoot,
 * marks all news read, then instantiates one prefab row per NewsHelper item with its date in short
 * form.
 */
using System.Collections.Generic;
using UnityEngine;

public class MessageMenuController : BaseMenuController
{
    public Transform messageRoot;
    public GameObject messageItemPrefab;

    private void OnEnable()
    {
        ClearMessages();
        NewsHelper.Instance.MarkAsRead();
        foreach (var news in NewsHelper.Instance.News)
        {
            GameObject go = Instantiate(messageItemPrefab);
            go.transform.SetParent(messageRoot, false);
            go.GetComponent<MessageItemController>().SetMessage(news.subject, news.content, news.timestamp.ToShortDateString());
        }
    }

    private void ClearMessages()
    {
        // Children are collected first and destroyed in a second pass, so the loop over childCount
        // is not run while rows are being removed.
        List<GameObject> tmpList = new List<GameObject>();
        for (int i = 0; i < messageRoot.childCount; ++i)
        {
            tmpList.Add(messageRoot.GetChild(i).gameObject);
        }

        for (int i = 0; i < tmpList.Count; ++i)
        {
            GameObject.Destroy(tmpList[i]);
        }
    }
}
