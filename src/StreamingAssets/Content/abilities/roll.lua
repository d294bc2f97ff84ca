-- Move up to two tiles in a line, stopping at the first unit in the way.
return {
  displayName = "Roll",
  tooltipDescription = "Roll up to two tiles in a line.",
  cooldown = 1, minCastRange = 1, maxCastRange = 2,
  moveType = MoveType.LINEAR,

  onMiniExecute = function(self, battle, adj)
    return battle:moveThroughLine(adj.entity, adj.vector, false, 0, nil, Collision.BLOCK_ALL)
  end,
}
