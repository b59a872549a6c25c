module example.com/app

go 1.19

require (
	example.com/alpha v1.0.0
	example.com/beta v1.2.0
)

replace (
	example.com/alpha => ../modules/alpha
	example.com/beta => ../modules/beta
	example.com/gamma => ../modules/gamma
)
