module example.com/alpha

go 1.19

require example.com/gamma v0.3.0
