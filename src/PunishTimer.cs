/*
 * Counts down a punishment time shown to one decimal place, with the addOns objects visible while
 * it runs. When the time reaches zero, the going flag makes BuzzerManager.PunishmentOver run a
 * single time and hides the addOns again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

public class PunishTimer : MonoBehaviour
{
    [SerializeField]
    private BuzzerManager buzzerManager;
    [SerializeField]
    private GameObject[] addOns;
    
    [SerializeField]
    private TextMeshProUGUI textMeshProUGUI;
    private float currTime;

    private bool going;


    public void StartTimer(float time)
    {

        going = true;
        currTime = time;
        foreach (GameObject item in addOns)
        {
            item.SetActive(true);
        }
        // Rounds to tenths for display, so 2.34 becomes 23.4, then 23, then 2.3.
        time = Mathf.Round(currTime * 10) / 10f;
        textMeshProUGUI.text = time.ToString();
        
        
    }
    public void Update()
    {
        if (currTime > 0)
        {
            currTime -= Time.deltaTime;
            float time = Mathf.Round(currTime * 10) / 10f;
            textMeshProUGUI.text = time.ToString();
        }
        else if (going)
        {
            going = false;
            buzzerManager.PunishmentOver();
            foreach (GameObject item in addOns)
            {
                item.SetActive(false);
            }
        }
    }
}
