/*
 * Declares the delegate types that event publishers and subscribers share. They carry six-value
 * joint or axis sets, Cartesian poses with status and turn, tool frames, joint limits, connection
 * state and a frame-added signal.
 */
using System.Net.Sockets;
using System.Windows.Forms;

namespace VelveTix
{
    #region Event Delegates
    /// <summary>
    /// Values are passed by position, so the publisher and subscribers must agree on the a1 to a6
    /// order.
    /// </summary>
    public delegate void UpdateJointsHandler(double a1, double a2, double a3, double a4, double a5, double a6, bool motionComplete);
    public delegate void UpdateExtAxesHandler(double e1, double e2, double e3, double e4, double e5, double e6, bool motionComplete);
    public delegate void InverseKinematicsHandler(double a1, double a2, double a3, double a4, double a5, double a6);
    /// <summary>
    /// x, y, z and rx, ry, rz form the pose, and status and turn travel with it as integers.
    /// </summary>
    public delegate void ForwardKinematicsHandler(double x, double y, double z, double rx, double ry, double rz, int status, int turn);
    public delegate void UpdatePositionHandler(double x, double y, double z, double rx, double ry, double rz, int status, int turn, bool motionComplete);
    /// <summary>
    /// Combines the joint values of UpdateJointsHandler and the pose values of
    /// UpdatePositionHandler into a single call.
    /// </summary>
    public delegate void UpdateFullPositionHandler(double a1, double a2, double a3, double a4, double a5, double a6, double x, double y, double z, double rx, double ry, double rz, int status, int turn, bool motionComplete);
    public delegate void UpdateToolFrameHandler(double x, double y, double z, double rx, double ry, double rz, double a1, double a2, double a3, double a4, double a5, double a6);
    /// <summary>
    /// Twelve joints, each with a minus and a plus limit, give 24 parameters in pairs.
    /// </summary>
    public delegate void UpdateJointRangeInfoHandler(double j1Minus, double j1Plus, double j2Minus, double j2Plus, double j3Minus, double j3Plus,
                                                    double j4Minus, double j4Plus, double j5Minus, double j5Plus, double j6Minus, double j6Plus,
                                                    double j7Minus, double j7Plus, double j8Minus, double j8Plus, double j9Minus, double j9Plus,
                                                    double j10Minus, double j10Plus, double j11Minus, double j11Plus, double j12Minus, double j12Plus);

    /// <summary>
    /// The connected argument carries the new state.
    /// </summary>
    public delegate void ConnectionStatusChangeHandler(bool connected);
    public delegate void FrameWasAddedHandler();
    #endregion
}
