using System;
using System.Collections.Generic;

namespace CylaRex.Models;

/// <summary>
/// يمثل طرف (Pin) في بورد Arduino أو مكون إلكتروني.
/// </summary>
public class Pin
{
    /// <summary>
    /// اسم الطرف (مثل D13, 3V3, GND, A0).
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// نوع الطرف (هل هو رقمي، تماثلي، طاقة، أرضي).
    /// </summary>
    public PinType Type { get; set; } = PinType.Digital;

    /// <summary>
    /// الحالة اللحظية للطرف. للمحاكاة.
    /// </summary>
    public PinState State { get; set; } = PinState.Floating;

    /// <summary>
    /// وضع الطرف (إدخال، إخراج،  PWM).
    /// </summary>
    public PinMode Mode { get; set; } = PinMode.Output;

    /// <summary>
    /// قائمة الاتصالات المرتبطة بهذا الطرف.
    /// </summary>
    public List<Connection> Connections { get; set; } = new List<Connection>();

    /// <summary>
    /// هل الطرف في حالة High (1)؟
    /// </summary>
    public bool IsHigh => State == PinState.High;

    /// <summary>
    /// هل الطرف في حالة Low (0)؟
    /// </summary>
    public bool IsLow => State == PinState.Low;

    /// <summary>
    /// هل الطرف في حالة Floating (عائم)؟
    /// </summary>
    public bool IsFloating => State == PinState.Floating;

    /// <summary>
    /// The initial state comes from the type: Power starts High, Ground starts Low, and every other
    /// type starts Floating.
    /// </summary>
    public Pin(string name, PinType type = PinType.Digital)
    {
        // Name is assigned as given, with no null check.
        Name = name;
        Type = type;
        State = type == PinType.Power ? PinState.High : 
                (type == PinType.Ground ? PinState.Low : PinState.Floating);
    }
}
