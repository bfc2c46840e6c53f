/*
 * Fills one message row's three TextMeshPro labels; SetMessage replaces the header, body and date
 * text.
 */
using UnityEngine;

public class MessageItemController : MonoBehaviour
{
    public TMPro.TextMeshProUGUI header, content, timeStamp;
    void Start()
    {

    }

    public void SetMessage(string headerText, string contentText, string timeStampText)
    {
        header.text = headerText;
        content.text = contentText;
        timeStamp.text = timeStampText;
    }
}
