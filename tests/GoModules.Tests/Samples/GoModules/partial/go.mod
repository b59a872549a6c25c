module example.com/partial

go 1.19

require example.com/beta v1.2.0

require (
	example.com/alpha v1.0.0
	example.com/private v0.1.0
)

replace example.com/alpha => ../modules/alpha

replace example.com/beta => ../modules/beta

replace example.com/gamma => ../modules/gamma
