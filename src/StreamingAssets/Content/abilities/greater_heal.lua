-- A heal: the negative damage tells the bots to aim it at allies.
return {
  displayName = "Greater Heal",
  tooltipDescription = "Heal an ally, or yourself.",
  damage = -20, cooldown = 1, minCastRange = 0, maxCastRange = 3,

  onMiniExecute = function(self, battle, adj)
    local me = adj.entity
    local at = Hex.add(me.pos, adj.force)
    local ally = battle:unitAt(at)
    if ally ~= nil and ally.alive and battle:sameTeam(me, ally) then
      battle:heal(-self.damage, ally, me, "ABILITY", 0)
    end
    local tiles = Tiles.new()
    tiles:add(Tile.AOE, at)
    return tiles
  end,
}
