// Stand-in for the game's input library (InControl): a button action and a two-axis action whose
// state the host (the start or a test) sets once a frame, as the library would from the devices.
namespace InControl
{
    public class PlayerAction
    {
        public bool Enabled = true;
        public bool IsPressed { get; private set; }
        /// <summary>True only in the frame in which the press began.</summary>
        public bool WasPressed { get; private set; }

        public void SetFrame(bool pressed)
        {
            WasPressed = pressed && !IsPressed;
            IsPressed = pressed;
        }
    }

    public class PlayerTwoAxisAction
    {
        public float X;
        public float Y;
    }
}
