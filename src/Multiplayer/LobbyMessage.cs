using Godot;
using System.Linq;

namespace SELVILOR.Multiplayer;

/// <summary>
/// Fields are matched by name when serialized, so renaming any field changes the message format.
/// </summary>
public class LobbyMessagePayload
{
    
    /// <summary>
    /// action = "NewDayWakeup" means when IC day starts, server calls client to play egg motion, yielded by
    /// gene = "0_1_2_3_4" means original genes
    /// gene = "0_1_2_3_4|5*8|3*1" means, 5*8 is new 8 header, 3*1 is new 1 body
    /// gene = "0_1_2_3_4|5*8|3*1|3*3" means, 5*8 is new 8 header, 3*1 is new 1 body, 3*3 is new 3 body (alright it goes to infinity)
    /// </summary>
    public string action;

    public string eggoSkin;
    public string introduction;
    /// <summary>
    /// Yes, your own id
    /// </summary>
    public long selfId;
    /// <summary>
    /// Yes, your own name
    /// </summary>
    public string selfName;
    /// <summary>
    /// Yes, your own gene, this is only involved in case of the player is impregnated after players list is created
    /// </summary>
    public string selfGene;
    public string selfSkin;
    
    /// <summary>
    /// if you get impregnated, drive your marriageId here
    /// use this to verify the list of players, the same player may occur in list more than once and more than once, only one is the legit
    /// </summary>
    public long marriageId;
    public string newGene;
    public string eggSkinName;
    
    public string emojiName;

}

public class LobbyMessage
{
    /// <summary>
    /// -1: server or its id
    /// </summary>
    public long playerId;
    public LobbyMessagePayload payload;
}

public class LobbyMarriageHistory
{
    
    /// <summary>
    /// This is defined to both times you rolled (you yourself) and times you got pregnant and rolled
    /// optional when recieving
    /// sendPlayerLine use this to check if you recieved respond from yourself.
    /// </summary>
    public long selfId;
    public string selfName;
    /// <summary>
    /// This is used to deduce if you get same gene as you rolled
    /// </summary>
    public string selfGene;
    public string selfSkin;

    public long marriageId;
    public string newGene;
    public string eggSkinName;
    
}
