local strike = require "lib/strike"

return strike.ranged {
  displayName = "Javelin",
  tooltipDescription = "Throw a javelin at a foe a few tiles away.",
  damage = 12, cooldown = 1, minCastRange = 2, maxCastRange = 3,
}
