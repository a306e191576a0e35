/*
 * An airship part with no members beyond what AirshipPart provides.
 */
using UnityEngine;

public class ResearchStation : AirshipPart
{
}
