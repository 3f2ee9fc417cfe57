using CMS;

/// <summary>
/// Rules for joining jigsaw pieces.
/// </summary>
public static class JigsawPieceUtils
{
    /// <summary>
    /// Two holders join when any piece of one lists any piece of the other among its connections.
    /// </summary>
    public static bool AreHoldersConnected(JigsawPieceDefinition[] holderA, JigsawPieceDefinition[] holderB)
    {
        foreach (JigsawPieceDefinition a in holderA)
        {
            foreach (JigsawPieceDefinition b in holderB)
            {
                if (IsConnectedTo(a, b) || IsConnectedTo(b, a))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool IsConnectedTo(JigsawPieceDefinition piece, JigsawPieceDefinition other)
    {
        if (piece.Connections == null)
        {
            return false;
        }
        foreach (JigsawMaskPiece connection in piece.Connections)
        {
            if (connection != null && other.MaskPiece != null && connection.Id == other.MaskPiece.Id)
            {
                return true;
            }
        }
        return false;
    }
}
