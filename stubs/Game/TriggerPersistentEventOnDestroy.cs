// Stands in for the game's TriggerPersistentEventOnDestroy (an object whose destruction starts a lasting event).
using UnityEngine;

public class TriggerPersistentEventOnDestroy : MonoBehaviour
{
}
