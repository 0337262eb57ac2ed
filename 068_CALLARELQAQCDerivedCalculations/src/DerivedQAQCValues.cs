/*
 * Declares callback types and a disposable interface with matching signatures, so BaseMessage and
 * QualityMessage values can be handed in through either.
 */
using System;
using CALLAREL.QAQCModel.Messages;
using CALLAREL.ACQModel.Messages;

namespace CALLAREL.QAQC.DerivedCalculations
{
    public delegate void AddBaseMessage(BaseMessage baseMessage);

    public delegate void AddQAQCMessage(QualityMessage derivedMessage);

    public interface IDerivedQAQCValues : IDisposable
    {
        void AddBaseMessage(BaseMessage baseMessage);

        void AddQAQCMessage(QualityMessage derivedMessage);
    }
}
