/// <summary>
/// Pairs a unit id with a message; ToString gives e.g. "unit 3: text".
/// </summary>
public class BattleNotice {
    public int unitId;
    public string text;

    public BattleNotice(int unitId, string text) {
        this.unitId = unitId;
        this.text = text;
    }

    public override string ToString() {
        return "unit " + unitId + ": " + text;
    }
}
