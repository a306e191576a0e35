/*
 * On Start, adds an AirshipGroup to this object and registers each direct child that has an
 * IAirshipPart, linking both ways.
 */
using UnityEngine;

public class ShipPrefab : MonoBehaviour
{
	private AirshipGroup airshipGroup;
	private void Start()
	{
		airshipGroup = gameObject.AddComponent<AirshipGroup>();
		for (int i = 0; i < airshipGroup.transform.childCount; i++)
		{
			if (airshipGroup.transform.GetChild(i).TryGetComponent(out IAirshipPart part))
			{
				airshipGroup.AddPart(part);
				part.AirshipGroup = airshipGroup;
			}
		}
	}
}
