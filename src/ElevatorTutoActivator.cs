/// <summary>
/// Activates the linked input tutorial each time Snapped is called.
/// </summary>
public class ElevatorTutoActivator : BloxSnappable
{
	public BaseInputTutorial toActivate;

	public override void Snapped()
	{
		toActivate.Activate();
	}
}
