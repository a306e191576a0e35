/*
 * Loads the scene at build index `scene` whenever any collider enters this object's trigger,
 * without checking what entered.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadSceneOnTriggerEnter : MonoBehaviour
{
    public int scene;
    
    void OnTriggerEnter(Collider other)
    {
        SceneManager.LoadScene(scene);
    }
}
