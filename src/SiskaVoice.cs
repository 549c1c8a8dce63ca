/*
 * Makes a networked object speak random clips. Starting 8–17 s after Start, the master client or
 * single player picks a clip index every 12–25 s once the level is generated, and sends it by RPC
 * so all clients play it. PlayBreak silences the object for good and plays clip 7 once.
 */
using Photon.Pun;
using UnityEngine;

namespace TalriDor;

public sealed class SiskaVoice : MonoBehaviour
{
    private PhotonView view;
    private float nextVoice;
    private int previousVoice = -1;
    private bool broken;
    private AudioSource speaking;

    private void Start()
    {
        view = GetComponent<PhotonView>();
        view.RefreshRpcMonoBehaviourCache();
        nextVoice = Time.time + Random.Range(8f, 17f);
    }

    private void Update()
    {
        if (broken || Time.time < nextVoice || LevelGenerator.Instance == null ||
            !LevelGenerator.Instance.Generated || !SemiFunc.IsMasterClientOrSingleplayer())
            return;

        nextVoice = Time.time + Random.Range(12f, 25f);
        // Picks among clips 0–6 while excluding the previous one: it draws from six values, then
        // moves draws at or above the previous index up by one. If the previous was 3 and 3 is
        // drawn, 4 plays.
        var index = Random.Range(0, previousVoice < 0 ? 7 : 6);

        if (previousVoice >= 0 && index >= previousVoice)
            index++;

        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(SiskaSpeakRPC), RpcTarget.All, index);
        else
            Speak(index);
    }

    [PunRPC]
    private void SiskaSpeakRPC(int index, PhotonMessageInfo message)
    {
        // Accepted only when the master sent it.
        if (SemiFunc.MasterOnlyRPC(message))
            Speak(index);
    }

    private void Speak(int index)
    {
        if (broken || index < 0 || index >= 7)
            return;

        previousVoice = index;

        // Only one clip plays at a time, so the old one is removed first.
        if (speaking != null)
            Destroy(speaking.gameObject);

        speaking = Plugin.PlaySiskaClip(index, transform.position, transform);
    }

    internal void PlayBreak()
    {
        if (broken)
            return;

        broken = true;

        if (speaking != null)
        {
            speaking.Stop();
            Destroy(speaking.gameObject);
        }

        Plugin.PlaySiskaClip(7, transform.position, null);
    }
}
