using System.Collections.Generic;
using ProtoBuf;

namespace belvarex.Mine;

/// <summary>
/// Сохраняемое состояние прогресса шахты: текущий грейд и активные аддоны.
/// </summary>
[ProtoContract]
public class MineProgressionData
{
    /// <summary>
    /// id текущего грейда или пустая строка.
    /// </summary>
    [ProtoMember(1)]
    public string CurrentGradeId { get; set; } = "";

    /// <summary>
    /// id аддонов, активированных на шахте.
    /// </summary>
    [ProtoMember(2)]
    public List<string> ActiveAddonIds { get; set; } = new();
}
