/*
 * Runs a single buzzer. Every press shakes the camera and plays a sound at a random pitch, and the
 * state then decides whether the press counts. A press while inactive starts a punishment through
 * the timer, and PunishmentOver returns the buzzer to active or inactive according to activity.
 * Activate and Deactivate move top between its recorded height and yOffset below it, and switch
 * saturation between normal and greyed.
 */
using MilkShake;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public class BuzzerManager : MonoBehaviour
{
    public static BuzzerManager Instance { get; private set; }

    [SerializeField]
    private Shaker shaker;
    [SerializeField]
    private ShakeParameters shakeData;
    [SerializeField]
    private PunishTimer timer;
    [SerializeField]
    private float yOffset = 30;
    [SerializeField]
    private RectTransform top;
    [SerializeField]
    private float punishTime = 2;
    [SerializeField]
    private bool activity = true;
    private float upY;
    [SerializeField]
    private GameObject geschafft;

    [SerializeField]
    private Button buzzerButton;

    //buzzerState
    private State state = State.inactive;
    public enum State
    {
        inactive,
        active,
        buzzed,
        punished
    }


    [SerializeField]
    private Volume volume;
    private ColorAdjustments colorAdjustments;

    [SerializeField]
    private AudioSource ehhh;

    public void Start()
    {
        upY = top.position.y;
        // Adds a ColorAdjustments override when the profile lacks one, so the saturation writes in
        // Activate and Deactivate have a target.
        if (!volume.profile.TryGet<ColorAdjustments>(out colorAdjustments))
            colorAdjustments = volume.profile.Add<ColorAdjustments>(true);
        // With activity left at its default true, this call passes the guard and starts the buzzer
        // greyed, lowered and inactive.
        Deactivate();
    }

    public bool Buzz()
    {
        // Feedback plays on every press, rejected ones included; the int overload gives a value
        // from 0 to 100.
        shaker.Shake(shakeData, UnityEngine.Random.Range(0, 101));
        ehhh.pitch = UnityEngine.Random.Range(0.9f, 2f);
        ehhh.Play();
        switch (state)
        {
            // A press before activation is penalised for punishTime seconds; only the active state
            // returns true.
            case State.inactive:
                state = State.punished;
                timer.StartTimer(punishTime);
                return false;

            case State.active:
                return true;

            case State.buzzed:
                return false;

            case State.punished:
                return false;
        }
        return true;
    }

    public void actualBuzz()
    {
        state = State.buzzed;
        top.position = new Vector2(top.position.x, upY - yOffset);
        geschafft.SetActive(true);
    }

    public void PunishmentOver()
    {
        state = activity == true ? State.active : State.inactive;
    }

    public void Activate()
    {
        if (activity == true)
            return;
        activity = true;
        // A running punishment is kept; PunishmentOver later reads activity to pick the next
        // state.
        if (state != State.punished)
            state = State.active;
        top.position = new Vector2(top.position.x, upY);
        colorAdjustments.saturation.value = 0f;
    }

    public void Deactivate()
    {
        if (activity == false)
            return;
        activity = false;
        state = State.inactive;
        geschafft.SetActive(false);
        top.position = new Vector2(top.position.x, upY - yOffset);
        colorAdjustments.saturation.value = -90f;
    }

    public Button GetButton()
    {
        return buzzerButton;
    }
}
