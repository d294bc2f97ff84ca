-- Appear on the tile aimed at, at any height, if no unit stands there.
return {
  displayName = "Teleport",
  tooltipDescription = "Appear on a free tile a few tiles away, at any height.",
  cooldown = 3, minCastRange = 2, maxCastRange = 3,
  jump = 99, fall = 99,
  moveType = MoveType.INSTANT,

  onMiniExecute = function(self, battle, adj)
    return battle:teleport(adj.entity, adj.vector, Collision.BLOCK_ALL)
  end,
}
