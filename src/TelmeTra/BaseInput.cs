/*
 * Tracks input state per Rewired action. BaseInputData records press and release times in scaled
 * and unscaled time and whether the input was consumed; the action's Rewired type decides whether
 * an axis or a button subclass is used. BaseInputEvent groups these entries by input map category
 * and, on each poll, refreshes every entry whose category bit is in a mask, passing changed
 * entries to an optional callback. A consumed input is ignored by the extension checks such as
 * IsButtonDown. A lookup that finds nothing returns a shared default entry instead of null.
 */
namespace TelmeTra
{
    public abstract class BaseInputData
    {
        public string name { get; private set; }
        public float pressAtTime { get; protected set; }
        public float pressAtUnscaledTime { get; protected set; }
        public float releaseAtTime { get; protected set; }
        public float releaseAtUnscaledTime { get; protected set; }

        /// <summary>
        /// Readers check wasConsumed; isConsumedUntilReset makes the next refreshes keep or clear
        /// it according to each subclass's rules, instead of clearing it on every update.
        /// </summary>
        public bool wasConsumed { get; protected set; }
        public bool isConsumedUntilReset { get; protected set; }

        public abstract bool isAxis { get; }
        public abstract bool consumesUntilResetByDefault { get; }
        public abstract bool IsDefaultValue();

        public abstract bool RefreshButton(bool isPressed, float currentTime, float currentUnscaledTime, bool succeedIfPressed);
        public abstract bool RefreshAxis(float newVal, float currentTime, float currentUnscaledTime, bool succeedIfNonZero);
        public abstract bool ResetToDefaultValue(float currentTime, float currentUnscaledTime);

        /// <summary>
        /// -1 marks a time as never set; GetPressedTime and the window methods test for negative
        /// values.
        /// </summary>
        protected BaseInputData(string name)
        {
            this.name = name;
            pressAtTime = -1f;
            pressAtUnscaledTime = -1f;
            releaseAtTime = -1f;
            releaseAtUnscaledTime = -1f;
            wasConsumed = false;
        }

        /// <summary>
        /// The Rewired action type picks AxisInputData or ButtonInputData; an unknown action name
        /// or any other type gives null, which the event constructor skips.
        /// </summary>
        public static BaseInputData Create(string name)
        {
            Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(name);
            if(action != null)
            {
                switch(action.type)
                {
                    case Rewired.InputActionType.Axis:
                        return new AxisInputData(name);
                    case Rewired.InputActionType.Button:
                        return new ButtonInputData(name);
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the subclass default: a button stays consumed until reset, an axis does not.
        /// </summary>
        public void Consume()
        {
            Consume(consumesUntilResetByDefault);
        }

        public void Consume(bool consumeUntilReset)
        {
            wasConsumed = true;
            isConsumedUntilReset = consumeUntilReset;
        }

        /// <summary>
        /// Rewrites only the press times, so GetPressedTime counts from now while the input keeps
        /// being held.
        /// </summary>
        public void ResetButtonPressAtTime(float currentTime, float currentUnscaledTime)
        {
            pressAtTime = currentTime;
            pressAtUnscaledTime = currentUnscaledTime;
        }
        /// <summary>
        /// Hold duration: -1 when the input is at rest or was never pressed, else now minus the
        /// press time; for example, pressed at 2.0 and asked at 2.5 gives 0.5. currentTime must
        /// come from the clock that useUnscaledTime selects.
        /// </summary>
        public float GetPressedTime(float currentTime, bool useUnscaledTime = false)
        {
            if (IsDefaultValue())
                return -1f; // no press time, so it didn't happen
            float pressFrom = useUnscaledTime ? pressAtUnscaledTime : pressAtTime;
            if (pressFrom < 0f)
                return -1f; // no press time, so it didn't happen
            return currentTime - pressFrom;
        }
        /// <summary>
        /// Press time minus the last release time: released at 3.0 and pressed again at 3.2 gives
        /// 0.2. Never pressed gives 0, and pressed but never released gives the raw press time.
        /// When the last release is later than the last press, the result is negative.
        /// </summary>
        public float WindowBetweenPresses(bool useUnscaledTime = false)
        {
            if (useUnscaledTime)
            {
                if (pressAtUnscaledTime < 0f)
                    return 0f;
                if (releaseAtUnscaledTime < 0f)
                    return pressAtUnscaledTime;
                return pressAtUnscaledTime - releaseAtUnscaledTime;
            }
            if (pressAtTime < 0f)
                return 0f;
            if (releaseAtTime < 0f)
                return pressAtTime;
            return pressAtTime - releaseAtTime;
        }
        /// <summary>
        /// Time since the last release; with no release yet it returns time itself, as if the input
        /// had been released at 0.
        /// </summary>
        public float WindowFromLastReleaseToTime(float time, bool isUnscaledTime = false)
        {
            if (isUnscaledTime)
            {
                if (releaseAtUnscaledTime < 0f)
                    return time;
                return time - releaseAtUnscaledTime;
            }
            if (releaseAtTime < 0f)
                return time;
            return time - releaseAtTime;
        }
    }




    /// <summary>
    /// value and lastValue hold the two latest polled readings; any reading within 0.001 of zero
    /// counts as rest.
    /// </summary>
    public class AxisInputData : BaseInputData
    {
        public float value { get; private set; }
        public float lastValue { get; private set; }
        public float delta => value - lastValue;
        public override bool isAxis => true;
        public override bool consumesUntilResetByDefault => false;

        internal AxisInputData(string name) : base(name)
        {
            value = 0f;
            lastValue = 0f;
        }

        public override bool IsDefaultValue()
        {
            return LightfallUtilities.IsApproxEqual(value, 0f, 0.001f);
        }

        public override bool RefreshButton(bool isPressed, float currentTime, float currentUnscaledTime, bool succeedIfPressed) { return false; }
        /// <summary>
        /// Returns true when the value changed by more than 0.001, or when succeedIfNonZero is set
        /// and the value is away from rest; holding 0.5 steady returns false unless
        /// succeedIfNonZero is set.
        /// </summary>
        public override bool RefreshAxis(float newVal, float currentTime, float currentUnscaledTime, bool succeedIfNonZero)
        {
            // press/release timestamps
            if (LightfallUtilities.IsApproxEqual(newVal, 0f, 0.001f))
            {
                // A press time is recorded only when the value moves from rest to non-zero, and a
                // release time only when it moves back to rest. For example, 0 to 0.4 records a
                // press, and 0.4 to 0.7 records neither.
                if (LightfallUtilities.IsApproxEqual(value, 0f, 0.001f) == false)
                {
                    releaseAtTime = currentTime;
                    releaseAtUnscaledTime = currentUnscaledTime;
                }
            }
            else if (LightfallUtilities.IsApproxEqual(value, 0f, 0.001f))
            {
                pressAtTime = currentTime;
                pressAtUnscaledTime = currentUnscaledTime;
            }

            // value set
            lastValue = value;
            value = newVal;
            // An axis consumed until reset stays consumed while it is away from rest. The first
            // refresh at rest clears the until-reset flag but still reports consumed, and the
            // refresh after that clears wasConsumed.
            if (isConsumedUntilReset)
            {
                wasConsumed = true;
                if (LightfallUtilities.IsApproxEqual(value, 0f, 0.001f))
                    isConsumedUntilReset = false;
            }
            else
            {
                wasConsumed = false;
            }
            // result - always false if not succeedIfNonZero, which will react only to change of value
            return LightfallUtilities.IsApproxEqual(lastValue, value, 0.001f) == false || (succeedIfNonZero && LightfallUtilities.IsApproxEqual(value, 0f, 0.001f) == false);
        }
        /// <summary>
        /// Feeding 0 records a release if the axis was away from rest, and returns true only if the
        /// value changed.
        /// </summary>
        public override bool ResetToDefaultValue(float currentTime, float currentUnscaledTime)
        {
            return RefreshAxis(0f, currentTime, currentUnscaledTime, false);
        }
    }




    public class ButtonInputData : BaseInputData
    {
        public bool isPressed { get; private set; }
        public bool wasPressedLastUpdate { get; private set; }
        public bool isNewlyReleased => !isPressed && wasPressedLastUpdate;
        public bool isNewlyPressed => isPressed && !wasPressedLastUpdate;
        public override bool isAxis => false;
        public override bool consumesUntilResetByDefault => true;

        internal ButtonInputData(string name) : base(name)
        {
            isPressed = false;
            wasPressedLastUpdate = false;
        }

        public override bool IsDefaultValue()
        {
            return isPressed == false;
        }

        /// <summary>
        /// The times change only on edges. The method returns true on a press or release edge, or
        /// on every refresh while the button is held if succeedIfPressed is set.
        /// </summary>
        public override bool RefreshButton(bool isPressed, float currentTime, float currentUnscaledTime, bool succeedIfPressed)
        {
            // press/release timestamps
            if (isPressed)
            {
                if (this.isPressed == false)
                {
                    pressAtTime = currentTime;
                    pressAtUnscaledTime = currentUnscaledTime;
                }
            }
            else
            {
                if (this.isPressed)
                {
                    releaseAtTime = currentTime;
                    releaseAtUnscaledTime = currentUnscaledTime;
                }
            }

            // value set
            wasPressedLastUpdate = this.isPressed;
            this.isPressed = isPressed;
            // A button consumed until reset keeps wasConsumed while it is held. On the release
            // edge wasConsumed stays true, which also hides IsButtonUp for that update, and then
            // the flag clears. If the button was already up when consumed, the next refresh clears
            // both flags.
            if (isConsumedUntilReset)
            {
                if (isNewlyReleased)
                {
                    wasConsumed = true;
                    isConsumedUntilReset = false;
                }
                else if (this.isPressed == false)
                {
                    wasConsumed = false;
                    isConsumedUntilReset = false;
                }
            }
            else
            {
                wasConsumed = false;
            }
            // result - always false if not succeedIfPressed
            return wasPressedLastUpdate != this.isPressed || (succeedIfPressed && isPressed);
        }
        public override bool RefreshAxis(float newVal, float currentTime, float currentUnscaledTime, bool succeedIfNonZero) { return false; }
        /// <summary>
        /// Feeding "not pressed" records a release edge if the button was down, and then returns
        /// true.
        /// </summary>
        public override bool ResetToDefaultValue(float currentTime, float currentUnscaledTime)
        {
            return RefreshButton(false, currentTime, currentUnscaledTime, false);
        }
    }





    /// <summary>
    /// Holds one player's inputs in a MultiMap keyed by map category. wasFullyConsumed marks the
    /// whole group for the current update and is cleared by the next RefreshAllInputs.
    /// </summary>
    public abstract class BaseInputEvent<InputType> where InputType : BaseInputData
    {
        public int localPlayerId { get; private set; }
        public bool wasFullyConsumed { get; private set; }
        public bool skipNextUpdate { get; private set; }
        MultiMap<EInputMapCategory, InputType> inputs;

        public BaseInputEvent(int id, System.Collections.Generic.List<SingleInputDeclaration> inputs)
        {
            localPlayerId = id;
            wasFullyConsumed = false;
            skipNextUpdate = false;
            this.inputs = new MultiMap<EInputMapCategory, InputType>();
            // A null list gives an empty group. An entry is dropped when its name is empty, its
            // action is unknown, or the created data does not match InputType, such as an axis
            // action inside a ButtonInputEvent.
            if(inputs != null)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    if (string.IsNullOrEmpty(inputs[i].name))
                        continue;
                    InputType inputData = BaseInputData.Create(inputs[i].name) as InputType;
                    if (inputData == null)
                        continue;
                    this.inputs.AddValue(inputs[i].mode, inputData);
                }
            }
        }

        public abstract InputType GetDefaultInputData();

        public bool RefreshAllInputs(InputPoller poller, int inputCategoriesMask, float currentTime, float currentUnscaledTime, bool fireEventIfNonZeroAxis, bool fireEventIfPressedButton, System.Action<InputType> onInputChanged = null)
        {
            wasFullyConsumed = false;
            // A skip uses up one call: it returns false without polling, so edges that happen
            // during the skip are compared with the older state on the next poll. wasFullyConsumed
            // is still cleared above.
            if(skipNextUpdate)
            {
                skipNextUpdate = false;
                return false;
            }
            if (poller == null || inputCategoriesMask == 0)
                return false;

            bool anyChanged = false;
            foreach(var multikvp in inputs)
            {
                // Shift binds tighter than &, so a category with enum value 2 is polled when bit 4
                // is set in the mask; a mask of -1 polls every category.
                if ((1 << (int)multikvp.Key & inputCategoriesMask) == 0)
                    continue;

                for (int i = 0; i < multikvp.Value.Count; i++)
                {
                    // Axis entries read GetAxisRaw and button entries read GetButton, each with
                    // the fire flag for its own kind.
                    bool changed = multikvp.Value[i].isAxis ? multikvp.Value[i].RefreshAxis(poller.GetAxisRaw(multikvp.Value[i].name), currentTime, currentUnscaledTime, fireEventIfNonZeroAxis) : multikvp.Value[i].RefreshButton(poller.GetButton(multikvp.Value[i].name), currentTime, currentUnscaledTime, fireEventIfPressedButton);
                    if (changed)
                    {
                        anyChanged = true;
                        LightfallExtensions.SafeInvoke(onInputChanged, multikvp.Value[i]);
                    }
                }
            }
            return anyChanged;
        }
        /// <summary>
        /// Without flagIndividually only wasFullyConsumed is set;
        /// SingleButtonInputEvent.WasConsumed checks that flag, but the InputDataExtensions checks
        /// do not. With flagIndividually, every entry in the masked categories is consumed, axes
        /// and buttons each with their own until-reset flag.
        /// </summary>
        public void ConsumeAllInputs(int inputCategoriesMask = -1, bool consumeAxisesUntilReset = false, bool consumeButtonsUntilReset = true, bool flagIndividually = false)
        {
            if(flagIndividually)
            {
                foreach (var multikvp in inputs)
                {
                    if ((1 << (int)multikvp.Key & inputCategoriesMask) == 0)
                        continue;

                    for (int i = 0; i < multikvp.Value.Count; i++)
                    {
                        multikvp.Value[i].Consume(multikvp.Value[i].isAxis ? consumeAxisesUntilReset : consumeButtonsUntilReset);
                    }
                }
            }
            wasFullyConsumed = true;
        }
        /// <summary>
        /// Also makes the next RefreshAllInputs return false without polling.
        /// </summary>
        public void ConsumeAllInputsAndSkipNextUpdate(int inputCategoriesMask = -1, bool consumeAxisesUntilReset = false, bool consumeButtonsUntilReset = true, bool flagIndividually = false)
        {
            skipNextUpdate = true;
            ConsumeAllInputs(inputCategoriesMask, consumeAxisesUntilReset, consumeButtonsUntilReset, flagIndividually);
        }
        /// <summary>
        /// Searches every category for an entry whose name matches exactly, and FindValue reports
        /// the category in key. An empty name or a miss returns the shared default, which reads as
        /// never pressed.
        /// </summary>
        public InputType GetInput(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                return GetDefaultInputData();
            }

            EInputMapCategory key = EInputMapCategory.Default;
            int index = inputs.FindValue(obj => name.Equals(obj.name, System.StringComparison.Ordinal), ref key);

            return index >= 0 ? inputs.GetValuesUnchecked(key)[index] : GetDefaultInputData();
        }
        /// <summary>
        /// Searches only the given category, with the same default on a miss.
        /// </summary>
        public InputType GetInput(EInputMapCategory category, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return GetDefaultInputData();
            }

            int index = inputs.FindValue(category, obj => name.Equals(obj.name, System.StringComparison.Ordinal));

            return index >= 0 ? inputs.GetValuesUnchecked(category)[index] : GetDefaultInputData();
        }
    }









    public class GenericInputEvent : BaseInputEvent<BaseInputData>
    {
        /// <summary>
        /// A default button that is never refreshed, so it always reads as not pressed and never
        /// consumed; it is shared by every instance.
        /// </summary>
        private static readonly BaseInputData DEFAULT_INPUT_DATA = new ButtonInputData(string.Empty);

        public GenericInputEvent(int id, System.Collections.Generic.List<SingleInputDeclaration> inputs) : base(id, inputs) { }

        public override BaseInputData GetDefaultInputData()
        {
            return DEFAULT_INPUT_DATA;
        }
    }
    public class AxisInputEvent : BaseInputEvent<AxisInputData>
    {
        private static readonly AxisInputData DEFAULT_INPUT_DATA = new AxisInputData(string.Empty);

        public AxisInputEvent(int id, System.Collections.Generic.List<SingleInputDeclaration> inputs) : base(id, inputs) { }

        public override AxisInputData GetDefaultInputData()
        {
            return DEFAULT_INPUT_DATA;
        }
    }
    public class ButtonInputEvent : BaseInputEvent<ButtonInputData>
    {
        private static readonly ButtonInputData DEFAULT_INPUT_DATA = new ButtonInputData(string.Empty);

        public ButtonInputEvent(int id, System.Collections.Generic.List<SingleInputDeclaration> inputs) : base(id, inputs) { }

        public override ButtonInputData GetDefaultInputData()
        {
            return DEFAULT_INPUT_DATA;
        }
    }




    /// <summary>
    /// Links one button to the event it came from. WasConsumed also counts the event-wide flag, but
    /// IsButtonUp, IsButtonDown and IsButtonCurrentlyPressed here read the raw state and ignore
    /// consumption, unlike the extension methods below.
    /// </summary>
    public class SingleButtonInputEvent // let's assume no one will need to create one of these without an associated BaseInputEvent
    {
        public int localPlayerId { get; private set; }
        public ButtonInputData button { get; private set; }
        public ButtonInputEvent currentEvent { get; private set; }
        public bool WasConsumed() => button.wasConsumed || currentEvent.wasFullyConsumed;
        public bool IsButtonUp() => button.isNewlyReleased;
        public bool IsButtonDown() => button.isNewlyPressed;
        public bool IsButtonCurrentlyPressed() => button.isPressed;

        public SingleButtonInputEvent(int localPlayerId, ButtonInputData button, ButtonInputEvent currentEvent)
        {
            this.localPlayerId = localPlayerId;
            this.button = button;
            this.currentEvent = currentEvent;
        }

        public void Consume(bool consumeUntilReset = true)
        {
            button.Consume(consumeUntilReset);
        }

        /// <summary>
        /// Consumes this button first, then the whole event: axes are not consumed until reset, and
        /// buttons follow consumeUntilReset.
        /// </summary>
        public void FullyConsume(int inputCategoriesMask = -1, bool consumeUntilReset = true, bool flagIndividually = false)
        {
            Consume(consumeUntilReset);
            currentEvent.ConsumeAllInputs(inputCategoriesMask, false, consumeUntilReset, flagIndividually);
        }

        public void FullyConsumeAndSkipNextUpdate(int inputCategoriesMask = -1, bool consumeUntilReset = true, bool flagIndividually = false)
        {
            Consume(consumeUntilReset);
            currentEvent.ConsumeAllInputsAndSkipNextUpdate(inputCategoriesMask, false, consumeUntilReset, flagIndividually);
        }
    }
    /// <summary>
    /// These checks return false for null data or consumed data, so they can be used directly on a
    /// lookup result.
    /// </summary>
    public static class InputDataExtensions
    {
        public static bool IsButtonDown(this ButtonInputData data) => data != null && data.wasConsumed == false && data.isNewlyPressed;
        public static bool IsButtonUp(this ButtonInputData data) => data != null && data.wasConsumed == false && data.isNewlyReleased;
        public static bool IsButtonCurrentlyPressed(this ButtonInputData data) => data != null && data.wasConsumed == false && data.isPressed;
    }
}
