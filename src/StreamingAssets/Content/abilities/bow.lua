local strike = require "lib/strike"

return strike.ranged {
  displayName = "Bow",
  tooltipDescription = "Shoot a foe from afar.",
  damage = 12, cooldown = 0, minCastRange = 2, maxCastRange = 4,
}
