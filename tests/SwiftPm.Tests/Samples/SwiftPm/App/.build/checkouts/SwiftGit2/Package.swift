// swift-tools-version:5.3
import PackageDescription

let package = Package(
    name: "SwiftGit2",
    products: [
        .library(name: "SwiftGit2", targets: ["SwiftGit2"]),
    ],
    dependencies: [
        .package(url: "https://github.com/weichsel/ZIPFoundation.git", .upToNextMinor(from: "0.9.0")),
    ],
    targets: [
        .target(name: "SwiftGit2", dependencies: ["ZIPFoundation"]),
    ]
)
