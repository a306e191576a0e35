/*
 * Animated core that keeps its airship group floating: placing it turns off the group's gravity,
 * and collecting a core turns gravity back on once no GravityCore is left in the group, unless the
 * group has neverUseGravity. Placing a core into a group that already holds another starts an
 * overload coroutine that shakes the group with random forces, then breaks it apart into loose
 * parts flung by an explosion. Collecting cancels a running overload.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class GravityCore : AirshipPart {
    public static float overloadExplosionForce = 500;
    public static float explosionRadius = 30;

    public Transform innerRing;
    public Transform outerRing;
    public float horizontalRotateSpeed;
    public float verticalRotateSpeed;
    [Space(10)]
    public float overloadTime;
    public Vector2 overloadForceRange;

    [HideInInspector] private System.Collections.IEnumerator breakCoroutine;
    
    protected override void Update() {
        base.Update();
        
        // Each frame lerps toward a rotation offset by horizontalRotateSpeed degrees around y,
        // with verticalRotateSpeed as the lerp rate; the outer ring is held tilted 60 degrees on
        // z.
        innerRing.rotation = Quaternion.Lerp(innerRing.rotation, Quaternion.Euler(0, innerRing.eulerAngles.y - horizontalRotateSpeed, 0), verticalRotateSpeed * Time.deltaTime);
        outerRing.rotation = Quaternion.Lerp(outerRing.rotation, Quaternion.Euler(0, outerRing.eulerAngles.y + horizontalRotateSpeed, 60), verticalRotateSpeed * Time.deltaTime);
    }

    /// <summary>
    /// If this core is overloading, only its own overload stops; otherwise every core in the group
    /// stops its overload.
    /// </summary>
    public override void OnCollect() {
        if (breakCoroutine != null) {
            StopOverload();
        }
        else if (AirshipGroup) {
            for (int i = 0; i < AirshipGroup.parts.Count; i++) {
                if (AirshipGroup.parts[i] is not GravityCore gravityCore)
                    continue;
                gravityCore.StopOverload();
            }
        }

        // Returns early, leaving gravity off, when any GravityCore is found in the group's parts.
        if (AirshipGroup) {
            for (int i = 0; i < AirshipGroup.parts.Count; i++) {
                if (AirshipGroup.parts[i] is GravityCore)
                    return;
            }
            if (!AirshipGroup.neverUseGravity)
                AirshipGroup.rigidbody.useGravity = true;
        }
    }

    public override void OnPlace() {
        if (AirshipGroup) {
            if (!AirshipGroup.neverUseGravity)
                AirshipGroup.rigidbody.useGravity = false;
            for (int i = 0; i < AirshipGroup.parts.Count; i++) {
                if (AirshipGroup.parts[i] is not GravityCore gravityCore || gravityCore == this)
                    continue;
                // Blocks further placing on the group until the overload is stopped.
                AirshipGroup.allowPlacing = false;
                breakCoroutine = OverloadGroup();
                StartCoroutine(breakCoroutine);
            }
        }
    }

    public void StopOverload() {
        StopCoroutine(breakCoroutine);
        breakCoroutine = null;
        AirshipGroup.allowPlacing = true;
    }

    private System.Collections.IEnumerator OverloadGroup() {
        float time = 0f;
        while (time < 1) {
            // Each frame adds a random velocity change at the core's position, each axis drawn
            // from overloadForceRange and scaled by overloadTime + 0.1.
            AirshipGroup.rigidbody.AddForceAtPosition((overloadTime + 0.1f) * new Vector3(Random.Range(overloadForceRange.x, overloadForceRange.y), Random.Range(overloadForceRange.x, overloadForceRange.y), Random.Range(overloadForceRange.x, overloadForceRange.y)), transform.position, ForceMode.VelocityChange);
            time += overloadTime * Time.deltaTime;
            yield return null;
        }

        StopPlaceCoroutine();
        // count is fixed first because RemovePart shrinks the list, so index 0 is always the next
        // part.
        int count = AirshipGroup.parts.Count;
        var group = AirshipGroup;
        for (int i = 0; i < count; i++) {
            var part = group.parts[0];
            group.RemovePart(part);
            part.transform.SetParent(FloatingWorldOrigin.origin);
            // Each part becomes a free body: its own rigidbody, gravity copied from
            // FloatingRigidbody where present, then an explosion impulse from the core;
            // OnRigidbodyChanged lets listeners such as an Extractor's tether rebind.
            part.Rigidbody = part.transform.gameObject.AddComponent<Rigidbody>();
            if (part is FloatingRigidbody floatingRigidbody) {
                part.Rigidbody.useGravity = floatingRigidbody.useGravity;
                floatingRigidbody.gameObject.layer = LayerMask.NameToLayer("Default");
            }
            part.SetRigidbodyValues();
            part.Rigidbody.AddExplosionForce(overloadExplosionForce, transform.position, explosionRadius);
            part.AirshipGroup = null;
            part.OnRigidbodyChanged?.Invoke(part.Rigidbody);
        }
        Destroy(group.gameObject);
        breakCoroutine = null;
    }
}
