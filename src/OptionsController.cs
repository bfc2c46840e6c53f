/*
 * Options menu with four panels (general, graphics, audio, about), shown one at a time; each tab
 * handler activates its panel and highlights the matching top-bar label through SelectTab.
 * Language and volume controls are wired to handlers in Awake and unwired in OnDestroy. On disable
 * it saves CloudPlayerPrefs and reloads settings through SettingsManager.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsController : BaseMenuController {
    public Transform topBar;
    public GameObject generalRoot;
    public GameObject graphicsRoot;
    public GameObject audioRoot;
    public GameObject aboutRoot;
    public SelectionButtonController languageSelect;
    public TabController tabController;
    public SliderSelectionController soundSlider;
    public SliderSelectionController musicSlider;

    public void Awake() {
        languageSelect.onSelectionChanged += OnLanguageChange;
        soundSlider.OnValueChanged += OnSoundVolumeChange;
        musicSlider.OnValueChanged += OnMusicVolumeChange;
    }
    public void OnDestroy() {
        languageSelect.onSelectionChanged -= OnLanguageChange;
        soundSlider.OnValueChanged -= OnSoundVolumeChange;
        musicSlider.OnValueChanged -= OnMusicVolumeChange;
    }
    public void OnEnable() {
        // Every time the menu is shown it starts on the general tab.
        OnGeneralButton();
    }
    public void OnSoundVolumeChange(float volume) {
        SoundManager.Instance.SetVolume(volume);
    }
    public void OnMusicVolumeChange(float volume) {
        MusicManager.Instance.SetVolume(volume);
    }
    public void OnDisable() {
        CloudPlayerPrefs.Instance.Save();
        SettingsManager.Instance.LoadSettings();
    }
    public override void OnBackButton() {
        SettingsManager.Instance.LoadSettings();
        MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
    }

    public void OnGeneralButton() {
        SelectTab(0);
        generalRoot.SetActive(true);
        graphicsRoot.SetActive(false);
        audioRoot.SetActive(false);
        aboutRoot.SetActive(false);
    }
    public void OnGraphicsButton() {
        SelectTab(1);
        generalRoot.SetActive(false);
        graphicsRoot.SetActive(true);
        audioRoot.SetActive(false);
        aboutRoot.SetActive(false);
    }
    public void OnAudioButton() {
        SelectTab(2);
        generalRoot.SetActive(false);
        graphicsRoot.SetActive(false);
        audioRoot.SetActive(true);
        aboutRoot.SetActive(false);
    }
    public void OnAboutButton() {
        SelectTab(3);
        generalRoot.SetActive(false);
        graphicsRoot.SetActive(false);
        audioRoot.SetActive(false);
        aboutRoot.SetActive(true);
    }

    public void OnLanguageChange() {
        string code = SettingsManager.GetString("language");
        // The stored setting is a language code; I2 maps it to a language name, and
        // CurrentLanguage changes only if that language is available, otherwise the current
        // language stays.
        string language = I2.Loc.LocalizationManager.GetLanguageFromCode(code, true);
        if (I2.Loc.LocalizationManager.HasLanguage(language, true, true, true)) {
            I2.Loc.LocalizationManager.CurrentLanguage = language;
        }
        // Turning the panel off before OnGeneralButton turns it on again runs OnDisable and then
        // OnEnable on the panel's components.
        generalRoot.SetActive(false);
        OnGeneralButton();
    }

    private void SelectTab(int index) {
        // Each top-bar child must have both ButtonHelper and TextMeshProUGUI. The child at index
        // turns white and the rest mid-grey, so index 2 whitens only the third child.
        for (int i = 0; i < topBar.childCount; i++) {
            bool selected = (index == i);
            ButtonHelper btn = topBar.GetChild(i).GetComponent<ButtonHelper>();
            topBar.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>().color = selected ? new Color(1, 1, 1) : new Color(0.5f, 0.5f, 0.5f);
            btn.UpdateColors();
        }

    }
}
