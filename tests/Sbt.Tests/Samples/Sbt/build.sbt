name := "inventory"
organization := "com.example"
version := "1.0.0"
scalaVersion := "2.13.12"

val catsVersion = "2.8.0"

// The project's own repository, beside this file.
resolvers += "inventory-repository" at (baseDirectory.value / "repository").toURI.toString

libraryDependencies ++= Seq(
  "org.typelevel" %% "cats-core" % catsVersion,
  "io.circe" %% "circe-core" % "0.14.6",
  "com.typesafe" % "config" % "1.4.2",
  "org.scalatest" %% "scalatest" % "3.2.17" % Test
)
