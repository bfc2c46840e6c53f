/*
 * Menu controller with no behaviour of its own beyond the base per-frame update.
 */
using UnityEngine;

public class EmptyMenuController : BaseMenuController {
    public void OnEnable() {
    }

    public override void OnBackButton() {
    }

    public void Update() {
        base.Update();
    }
}
