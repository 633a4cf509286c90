/*
 * Declares the COM contract for the BlueDAT component. IBlueDAT holds the calls a client makes.
 * IBlueDATEvents is the callback interface a client implements and registers through AddListener,
 * to be told of measurement values and of transmitter and receiver state changes. Both interfaces
 * are IUnknown-based with fixed GUIDs, so the order of their members is the vtable layout that COM
 * clients bind to.
 */
using System;
using System.Runtime.InteropServices;

namespace Telvatec.Mdm.BlueDatInterface
{
  /// <summary>
  /// Values follow declaration order: CONNECTED is 0, DISCONNECTED is 1, SETTINGSASSIGNED is 2.
  /// </summary>
  public enum States
  {
    CONNECTED,
    DISCONNECTED,
    SETTINGSASSIGNED,
  }

  [ComVisible(true)]
  [Guid("D78F4DF1-BB0D-4070-B036-C8C3D61616F8")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IBlueDAT
  {
    [DispId(1)]
    void AddListener(IBlueDATEvents evt);

    [DispId(2)]
    bool SearchMode { set; get; }

    [DispId(3)]
    int GetNewTransmitterCount();

    [DispId(4)]
    string GetNewTransmitterSerialnumber(Int32 index);

    [DispId(5)]
    void AddTransmitter(string serialNumber);

    [DispId(6)]
    void RemoveTransmitter(String serialNumber);

    [DispId(7)]
    void SendAcknowledge(string serialNumber, int led);

    [DispId(8)]
    void RequestMeasurementValue(string serialNumber, Int32 led);

    [DispId(9)]
    void ShutDownTransmitter(string serialNumber);

    [DispId(10)]
    void SetSwitchOffTime(string serialNumber, int time);

    [DispId(11)]
    int GetSwitchOffTime(string serialNumber);

    [DispId(12)]
    string GetTransmitterType(string serialNumber);

  [DispId(13)]
  string GetState(string serialnumber, string parameter);

  [DispId(14)]
  void SetState(string serialnumber, string parameter, string value);
  }

  [ComVisible(true)]
  [Guid("6497F8FA-9688-4A5D-B972-9DE47460D17A")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IBlueDATEvents
  {
    [DispId(100)]
    void NewMeasurementValue(string serialnumber, string measurmentValue);

    [DispId(101)]
    void TransmitterStateChanged(string serialnumber, Int32 state);

    [DispId(102)]
    void ReceiverStateChanged(Int32 state);
  }
}
