/*
 * Lists the browser profiles the client can imitate, pairing each member with a Description string
 * identifier, and routes JSON conversion of the enum through BrowserTypeConverter.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace H2Client.Models;

/// <summary>
/// Members have no explicit values, so their underlying numbers follow declaration order. Inserting
/// a member anywhere but the end renumbers every later member, which matters wherever the numeric
/// value is stored or compared.
/// </summary>
[JsonConverter(typeof(BrowserTypeConverter))]
public enum BrowserType
{
    [Description("chrome_131")]
    Chrome131,
    
    [Description("chrome_132")]
    Chrome132,
    
    [Description("chrome_133")]
    Chrome133,

    [Description("chrome_133_PSK")]
    Chrome133Psk,

    [Description("chrome_144")]
    Chrome144,

    [Description("chrome_144_PSK")]
    Chrome144Psk,

    [Description("chrome_146")]
    Chrome146,

    [Description("chrome_146_PSK")]
    Chrome146Psk,
    
    [Description("brave_146")]
    Brave146,
    
    [Description("brave_146_PSK")]
    Brave146Psk,

    [Description("safari_18_0")]
    Safari180,
    
    [Description("safari_ios_17_0")]
    SafariIos170,
    
    [Description("safari_ios_18_0")]
    SafariIos180,
    
    [Description("safari_ios_18_5")]
    SafariIos185,

    [Description("safari_ios_26_0")]
    SafariIos260,

    [Description("firefox_132")]
    Firefox132,

    [Description("firefox_133")]
    Firefox133,

    [Description("firefox_135")]
    Firefox135,

    [Description("firefox_146_PSK")]
    Firefox146Psk,

    [Description("firefox_147")]
    Firefox147,

    [Description("firefox_147_PSK")]
    Firefox147Psk,

    [Description("firefox_148")]
    Firefox148,

    [Description("edge_133")]
    Edge133,
}
