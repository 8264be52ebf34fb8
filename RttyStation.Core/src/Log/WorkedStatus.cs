/*
 * Classifies a contact against the log, new or worked before.
 */
namespace RttyStation.Core.Log;

public enum WorkedStatus
{
    Unknown,
    NewDxcc,
    NewDxccOnBand,
    NewGrid,
    NewGridOnBand,
    NewCall,
    NewCallOnBand,
    WorkedBefore,
}
