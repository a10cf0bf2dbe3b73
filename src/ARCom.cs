/*
 * Declares the contract for an AR module: Init takes the video size, config paths, a coordinator
 * and camera info, raw frames arrive through OnCameraUpdate, markers leave through ARUpdateEvent,
 * and Destroy takes the coordinator back.
 */
using ARSS.Components.CalibComponents;
using System.Collections;

namespace ARSS.Components
{
    public abstract class ARCom
    {
        public ArrayList CalcResults;

        public abstract event Coordinator.ARUpdateHandler ARUpdateEvent;

        public abstract void Init(int vidWidth, int vidHeight, string boardCfg, string actionCfg, Coordinator co, CamVideoInfo cam);

        public abstract void OnCameraUpdate(byte[] _buffer);

        public abstract void Destroy(Coordinator co);
    }
}
