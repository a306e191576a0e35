/*
 * Adds a toggleable thruster to an airship part. Interacting switches it on or off, and power
 * eases between 0 and power over 1 / spinUpSpeed seconds. While the engine is not held, the
 * current power pushes along its forward axis on the engine's own body or its group's body.
 */
using UnityEngine;

public class Engine : AirshipPart, IInteractable
{
	private bool active;

	public float power;
	private float currentPower;

	public float spinUpSpeed;
	private float spinUpTime;

	public Transform propeller;

	public float maxPropellerSpeed;

	public Renderer statusLight;
	public Material onStatusMat;
	public Material offStatusMat;


	protected override void Update()
	{
		base.Update();
		SpinUp();
		if (active)
			propeller.Rotate(0, 0, maxPropellerSpeed * currentPower * Time.deltaTime);
	}

	public void Interact(PlayerInteract playerInteract)
	{
		active = !active;
	}

	/// <summary>
	/// Spinning down also turns the propeller here, because Update only rotates it while active.
	/// For example, a spinUpSpeed of 2 reaches full power in half a second.
	/// </summary>
	private void SpinUp()
	{
		if(active && spinUpTime < 1f)
		{
			spinUpTime += Time.deltaTime * spinUpSpeed;

			if (spinUpTime > 1f)
				spinUpTime = 1f;

			currentPower = Mathf.Lerp(0, power, Pigeon.EaseFunctions.EaseInOutQuadratic(spinUpTime));
		}
		else if(!active && spinUpTime > 0f)
		{
			spinUpTime -= Time.deltaTime * spinUpSpeed;

			if (spinUpTime < 0f)
				spinUpTime = 0f;

			currentPower = Mathf.Lerp(0, power, Pigeon.EaseFunctions.EaseInOutQuadratic(spinUpTime));
			propeller.Rotate(0, 0, maxPropellerSpeed * currentPower * Time.deltaTime);
		}
	}

	protected override void FixedUpdate()
	{
		base.FixedUpdate();
		if(!heldByPlayer && currentPower > 0f && GetRigidbody())
		{
            GetRigidbody().AddForceAtPosition(transform.forward * currentPower, transform.position);
		}
	}
}
