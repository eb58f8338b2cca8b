using System;

namespace NORMETO.AutoCap {
  /// <summary>Interface for Stepper Motor Object.</summary>
  public interface IStepperMotor: IMotor {
    /// <summary>Event raised by QueryPosition() method.</summary>
    event System.EventHandler<PositionEventArgs> PositionUpdate;
    /// <summary>Method.  Take discrete steps.</summary>
    /// <param name="speed">Motor effort (negative is reverse.)</param>
    /// <param name="steps">Count of steps.</param>
    /// <returns>True if success, false if step limit exceeded.</returns>
    /// <remarks>Limit safety check is performed by hardware.</remarks>
    bool Step(decimal speed, UInt64 steps);
    /// <summary>Method.  Seek to given position.</summary>
    /// <param name="target">Target position.</param>
    /// <returns>True if success, false if target out of range.</returns>
    bool Seek(long target);
    /// <summary>Method.  Redefine current position (hard stop!)</summary>
    /// <returns>True if success, false if position out of range.</returns>
    bool ResetPosition();
    /// <summary>Method.  Trigger a query of motor position + error flags.</summary>
    /// <returns>True if success, false unable to send packet.</returns>
    /// <remarks>Response will be provided by PositionUpdate event.</remarks>
    bool QueryPosition();
  }
}
