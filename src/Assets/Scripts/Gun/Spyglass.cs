/*
 * Adds a zoom effect to the rotating inspection. Beginning interaction eases the camera field of
 * view, vignette and lens distortion toward spyglass values, and ending it eases them back, with
 * only one LerpFOV coroutine kept in fovCoroutine at a time. The Vignette and LensDistortion
 * overrides come from the scene's post-process Volume, found by search when none is assigned.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class Spyglass : RotatingInspectable
{
    public float spyglassFOV = 4.8f;
    public float fovSpeed;

    public Volume postProcessVolume;

    private Vignette vignette;
    public float spyglassVignetteIntensity;
    private float normalVignetteIntensity;

    private LensDistortion lensDistortion;
    public float spyglassLensDistortionIntensity;

    private System.Collections.IEnumerator fovCoroutine;

    private void Start()
    {
        if(postProcessVolume == null)
        {
            postProcessVolume = FindObjectOfType<Volume>();
        }
        postProcessVolume.profile.TryGet(out vignette);
        normalVignetteIntensity = vignette.intensity.value;

        postProcessVolume.profile.TryGet(out lensDistortion);
    }

    public override void BeginInteract(PlayerInteract playerInteract)
    {
        if (postProcessVolume == null)
        {
            postProcessVolume = FindObjectOfType<Volume>();
        }
        postProcessVolume.profile.TryGet(out vignette);
        // The normal vignette is only sampled when no ease is running, so a half-finished zoom-out
        // is not recorded as the resting value.
        if (fovCoroutine == null)
            normalVignetteIntensity = vignette.intensity.value;

        postProcessVolume.profile.TryGet(out lensDistortion);

        base.BeginInteract(playerInteract);

        if(fovCoroutine != null)
            StopCoroutine(fovCoroutine);
        // Switched on before the ease so the distortion is visible while it ramps up; LerpFOV
        // turns it off again when it finishes at 0.
        lensDistortion.active = true;
        fovCoroutine = LerpFOV(playerInteract.playerLook, spyglassFOV, spyglassVignetteIntensity, spyglassLensDistortionIntensity);
        StartCoroutine(fovCoroutine);
    }

    public override void EndInteract(PlayerInteract playerInteract)
    {
        base.EndInteract(playerInteract);

        if (fovCoroutine != null) 
            StopCoroutine(fovCoroutine);
        fovCoroutine = LerpFOV(playerInteract.playerLook, playerInteract.playerLook.fov, normalVignetteIntensity, 0);
        StartCoroutine(fovCoroutine);
    }

    /// <summary>
    /// Replaces the inherited collect behaviour with an eased return to the default pose.
    /// </summary>
    public override void OnCollect()
    {
        ResetRotation();
    }

    /// <summary>
    /// Eases from the current values, so an interrupted ease continues from wherever it stopped.
    /// With fovSpeed 2 it takes 0.5 seconds; with fovSpeed 0 time never advances. After the loop
    /// the targets are written exactly, and a lens-distortion target of 0 turns the override off.
    /// </summary>
    private System.Collections.IEnumerator LerpFOV(PlayerLook playerLook, float targetFOV, float targetVignette, float targetLensDistortion = 0)
    {
        float initialFOV = playerLook.camera.fieldOfView;
        float initialVignetteIntensity = vignette.intensity.value;
        float initialLensDistortionIntensity = lensDistortion.intensity.value;

        float time = 0;
        while (time < 1)
        {
            float smoothedtime = Pigeon.EaseFunctions.EaseInOutQuintic(time);
            playerLook.camera.fieldOfView = Mathf.Lerp(initialFOV, targetFOV, smoothedtime);
            vignette.intensity.Interp(initialVignetteIntensity, targetVignette, smoothedtime);
            lensDistortion.intensity.Interp(initialLensDistortionIntensity, targetLensDistortion, smoothedtime);
            time += fovSpeed * Time.deltaTime;

            yield return null;
        }
        playerLook.camera.fieldOfView = targetFOV;
        vignette.intensity.value = targetVignette;
        lensDistortion.intensity.value = targetLensDistortion;
        if (targetLensDistortion == 0)
        {
            lensDistortion.active = false;
        }

        fovCoroutine = null;
    }
}
