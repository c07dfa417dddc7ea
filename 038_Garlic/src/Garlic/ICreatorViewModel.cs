/*
 * Disposable view-model contract exposing just one action, SetAndGoNextPoint.
 */
using Mint.Hardware.EthMotorBoardV0;
using Mint.OpticalSystem;
using System;

namespace Garlic
{
    public interface ICreatorViewModel : IDisposable
    {
        void SetAndGoNextPoint();
    }
}
